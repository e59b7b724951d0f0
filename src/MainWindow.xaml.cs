/*
 * Hosts the settings window and keeps it in sync with the shared App.CurrentSettings object. The
 * constructor gets the native AppWindow, styles the title bar and backdrop, and then copies the
 * stored settings into the controls. Each control handler writes one field back, saves the whole
 * settings object at once, and sometimes also calls an App service so the change takes effect
 * right away. Closing the window hides it to the tray unless App.Exiting is set.
 */
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using SmartSymbol.Services;
using System;
using System.IO;
using Windows.Graphics;
using WinRT.Interop;

namespace SmartSymbol
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// This is the same instance as App.CurrentSettings, so changes made here are visible to
        /// the rest of the app before they are saved.
        /// </summary>
        private readonly AppSettings _settings;
        private readonly Microsoft.UI.Windowing.AppWindow _appWindow;
        /// <summary>
        /// The native handle is needed twice: to look up the AppWindow and to call
        /// SetForegroundWindow.
        /// </summary>
        private readonly IntPtr _hwnd;
        /// <summary>
        /// Makes the tray balloon appear only the first time this window is hidden.
        /// </summary>
        private bool _balloonShown;

        public MainWindow()
        {
            this.InitializeComponent();
            _settings = App.CurrentSettings;
            // The AppWindow is reached through HWND, then WindowId, then AppWindow.
            _hwnd = WindowNative.GetWindowHandle(this);
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(_hwnd);
            _appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);

            _appWindow.Title = "SmartSymbol";
            _appWindow.Resize(new SizeInt32(720, 800));
            // If the icon fails to load, for example because the file is missing, the error is
            // ignored and the window keeps its default icon.
            try { _appWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico")); }
            catch { }

            // Hooked before anything else, so every close request goes through the hide-to-tray
            // logic.
            _appWindow.Closing += OnAppWindowClosing;

            SetupTitleBar();
            SetupBackdrop();
            // Runs after InitializeComponent because the toggles and combo boxes must already
            // exist.
            LoadSettings();

            // The animation waits for the Loaded event so the storyboard targets are in the visual
            // tree.
            RootGrid.Loaded += (_, _) => PlayEntranceAnimation();
        }

        private void SetupTitleBar()
        {
            try
            {
                var titleBar = _appWindow.TitleBar;
                // Content is drawn under the caption area, and the transparent button backgrounds
                // let the backdrop show through.
                titleBar.ExtendsContentIntoTitleBar = true;
                titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
                titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;

                // Subscribes for later theme changes, then calls once to set the starting colors.
                App.Theme.ThemeChanged += UpdateTitleBarColors;
                UpdateTitleBarColors();

                // The drag area depends on ActualWidth, so it is recalculated on every resize.
                RootGrid.SizeChanged += (_, _) => UpdateDragRect();
            }
            catch { }
        }

        private void UpdateDragRect()
        {
            try
            {
                // Leave room for the system caption buttons on the right.
                int dragWidth = (int)Math.Max(200, RootGrid.ActualWidth - 170);
                // At a width of 720 the drag strip is 550 wide and 52 tall. Any width below 370
                // falls back to the 200 minimum.
                _appWindow.TitleBar.SetDragRectangles(new[] { new RectInt32(0, 0, dragWidth, 52) });
            }
            catch { }
        }

        private void UpdateTitleBarColors()
        {
            try
            {
                var tb = _appWindow.TitleBar;
                // Dark theme uses a light foreground with translucent white hover and pressed
                // fills. Light theme uses a dark foreground with translucent black fills. The
                // inactive foreground is the same color with a lower alpha.
                bool dark = App.Theme.IsDarkEffective;

                var fg = dark ? Windows.UI.Color.FromArgb(0xFF, 0xE8,0xE8,0xEA) : Windows.UI.Color.FromArgb(0xFF, 0x1F, 0x1F, 0x22);
                var hoverBg = dark ? Windows.UI.Color.FromArgb(0x33, 0xFF,0xFF,0xFF) : Windows.UI.Color.FromArgb(0x14, 0,0,0);
                var pressedBg = dark ? Windows.UI.Color.FromArgb(0x55, 0xFF,0xFF,0xFF) : Windows.UI.Color.FromArgb(0x26, 0,0,0);
                var inactiveFg = dark ? Windows.UI.Color.FromArgb(0x80, 0xE8,0xE8,0xEA) : Windows.UI.Color.FromArgb(0x66, 0x1F, 0x1F, 0x22);

                tb.ButtonForegroundColor = fg;
                tb.ButtonHoverForegroundColor = fg;
                tb.ButtonPressedForegroundColor = fg;
                tb.ButtonHoverBackgroundColor = hoverBg;
                tb.ButtonPressedBackgroundColor = pressedBg;
                tb.ButtonInactiveForegroundColor = inactiveFg;
            }
            catch { }
        }

        private void SetupBackdrop()
        {
            try
            {
                // Mica is tried first and desktop acrylic second. If neither is supported, the
                // XAML background stays as it is. The grid is made transparent only when a
                // backdrop is set.
                if (MicaController.IsSupported())
                {
                    SystemBackdrop = new MicaBackdrop();
                    RootGrid.Background = new SolidColorBrush(Colors.Transparent);
                }
                else if (DesktopAcrylicController.IsSupported())
                {
                    SystemBackdrop = new DesktopAcrylicBackdrop();
                    RootGrid.Background = new SolidColorBrush(Colors.Transparent);
                }
            }
            catch { }
        }

        /// <summary>
        /// Gives other code access to the root grid without exposing the named field.
        /// </summary>
        internal FrameworkElement RootElement => RootGrid;

        public void BringToFront()
        {
            // The window may be hidden after a close, so it is shown before it is raised.
            _appWindow.Show();
            Interop.NativeMethods.SetForegroundWindow(_hwnd);
        }

        private void OnAppWindowClosing(Microsoft.UI.Windowing.AppWindow sender,
                                        Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
        {
            // When the app is really exiting, the close goes ahead. Otherwise it is cancelled and
            // the window only hides.
            if (App.Exiting) return;
            args.Cancel = true;
            _appWindow.Hide();
            if (!_balloonShown)
            {
                _balloonShown = true;
                App.Tray.ShowBalloon("SmartSymbol 仍在后台运行", "已最小化到系统托盘，双击托盘图标可重新打开设置。");
            }
        }

        // ------------------------------------------------------------------
        // Settings binding
        // ------------------------------------------------------------------
        private void LoadSettings()
        {
            CapsToggle.IsOn = _settings.CapsLockOsd;
            VolumeToggle.IsOn = _settings.VolumeOsd;
            BrightnessToggle.IsOn = _settings.BrightnessOsd;
            TrayToggle.IsOn = _settings.TrayMedia;
            AutoToggle.IsOn = _settings.AutoStart;

            // Picks the item whose string Tag matches the stored value. If nothing matches, the
            // selection stays as it was.
            foreach (var item in ThemeBox.Items)
            {
                if (item is ComboBoxItem cbi && (string)cbi.Tag == _settings.Theme)
                {
                    ThemeBox.SelectedItem = cbi; break;
                }
            }
            foreach (var item in OverlayPosBox.Items)
            {
                if (item is ComboBoxItem cbi && (string)cbi.Tag == _settings.OverlayPosition)
                {
                    OverlayPosBox.SelectedItem = cbi; break;
                }
            }
        }

        /// <summary>
        /// Each toggle handler stores one field and saves at once, with no batching.
        /// </summary>
        private void CapsToggle_Toggled(object sender, RoutedEventArgs e)
        {
            _settings.CapsLockOsd = CapsToggle.IsOn;
            SettingsService.Save(_settings);
        }

        private void VolumeToggle_Toggled(object sender, RoutedEventArgs e)
        {
            _settings.VolumeOsd = VolumeToggle.IsOn;
            SettingsService.Save(_settings);
        }

        private void BrightnessToggle_Toggled(object sender, RoutedEventArgs e)
        {
            _settings.BrightnessOsd = BrightnessToggle.IsOn;
            SettingsService.Save(_settings);
        }

        private void TrayToggle_Toggled(object sender, RoutedEventArgs e)
        {
            _settings.TrayMedia = TrayToggle.IsOn;
            SettingsService.Save(_settings);
            // Tray media is also switched on or off live, not just stored.
            App.SetTrayMediaEnabled(_settings.TrayMedia);
        }

        private void AutoToggle_Toggled(object sender, RoutedEventArgs e)
        {
            _settings.AutoStart = AutoToggle.IsOn;
            SettingsService.Save(_settings);
            // Registers or removes autostart to match the stored flag.
            if (AutoToggle.IsOn)
                AutostartService.Enable();
            else
                AutostartService.Disable();
        }

        private void ThemeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores a null selection or an item whose Tag is not a string.
            if (ThemeBox.SelectedItem is ComboBoxItem cbi && cbi.Tag is string tag)
            {
                _settings.Theme = tag;
                SettingsService.Save(_settings);
                // The theme is applied after the new value has been stored.
                App.Theme.Apply();
            }
        }

        private void OverlayPosBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (OverlayPosBox.SelectedItem is ComboBoxItem cbi && cbi.Tag is string tag)
            {
                _settings.OverlayPosition = tag;
                // The overlay position is only stored here. This handler triggers no live update.
                SettingsService.Save(_settings);
            }
        }

        private void PreviewButton_Click(object sender, RoutedEventArgs e)
        {
            App.Overlay.ShowPreview();
        }

        private void PlayEntranceAnimation()
        {
            // If the storyboard cannot start, the root is forced to full opacity so the content
            // stays visible.
            try { EntranceStoryboard.Begin(); }
            catch { RootGrid.Opacity = 1; }
        }
    }
}
