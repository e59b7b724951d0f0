/*
 * Shows a borderless, taskbar-switcher-hidden popup with the system volume, the mute state and the
 * current media track. The window is positioned at the bottom-right of the work area under the
 * cursor and hides itself whenever it loses activation. Slider moves and mute clicks go straight
 * to App.Audio and first call App.Overlay.MarkVolumeAdjusting. The _loaded and _updating flags
 * keep refreshes and slider events from running before the controls exist or feeding back into
 * each other.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SmartSymbol.Interop;
using System;
using WinRT.Interop;

namespace SmartSymbol
{
    public sealed partial class VolumePopupWindow : Window
    {
        private readonly nint _hwnd;
        private readonly AppWindow _appWindow;
        private bool _loaded;
        /// <summary>
        /// Set only while RefreshFromSystem writes the controls, so the slider's ValueChanged
        /// handler ignores those writes instead of sending them back to the audio service.
        /// </summary>
        private bool _updating;
        private const int WidthDip = 300;
        private const int HeightDip = 156;

        public VolumePopupWindow()
        {
            InitializeComponent();
            _hwnd = WindowNative.GetWindowHandle(this);
            var id = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(_hwnd);
            _appWindow = AppWindow.GetFromWindowId(id);
            _appWindow.IsShownInSwitchers = false;
            if (_appWindow.Presenter is OverlappedPresenter op) op.SetBorderAndTitleBar(false, false);
            _appWindow.Title = "SmartSymbol 快捷音量";
            RootBorder.Loaded += (_, _) => { _loaded = true; RefreshFromSystem(); };
            Activated += OnActivated;
        }

        public void ShowNearTray()
        {
            RootBorder.RequestedTheme = App.Theme.EffectiveElementTheme;
            var dpi = NativeMethods.GetDpiForWindow(_hwnd);
            double scale = dpi / 96.0;
            // Converts the DIP size to physical pixels, e.g. at 144 DPI the scale is 1.5, giving
            // 450 by 234.
            int width = (int)(WidthDip * scale), height = (int)(HeightDip * scale);
            _appWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
            var area = NativeMethods.GetWorkAreaOfCursor();
            // Places the window 14 DIPs in from the right and bottom edges, e.g. 21 pixels at
            // scale 1.5.
            int x = area.Right - width - (int)(14 * scale);
            int y = area.Bottom - height - (int)(14 * scale);
            const uint flags = 0x0010; // SWP_NOACTIVATE
            // The -1 insert-after handle is the Win32 topmost position, so the popup stays above
            // other windows without taking focus.
            NativeMethods.SetWindowPos(_hwnd, new IntPtr(-1), x, y, width, height, flags);
            _appWindow.Show();
            RefreshFromSystem();
        }

        private async void RefreshFromSystem()
        {
            if (!_loaded) return;
            var (muted, volume) = App.Audio.GetVolume();
            _updating = true;
            VolumeSlider.Value = volume;
            VolumeText.Text = $"{volume}%";
            MuteButton.IsChecked = muted;
            _updating = false;
            // The track lookup never throws; it gives null when nothing plays.
            TrackText.Text = await Services.MediaSessionService.GetCurrentTrackAsync() ?? string.Empty;
        }

        private void VolumeSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (!_loaded || _updating) return;
            // Rounds the slider value to a whole percent, e.g. 42.6 becomes 43.
            int value = (int)Math.Round(e.NewValue);
            App.Overlay.MarkVolumeAdjusting(700);
            App.Audio.SetVolume(value, true);
            VolumeText.Text = $"{value}%";
        }

        private void MuteButton_Click(object sender, RoutedEventArgs e)
        {
            App.Overlay.MarkVolumeAdjusting(700);
            App.Audio.ToggleMute();
            // Reads the mute state back from the system rather than inverting the toggle locally.
            RefreshFromSystem();
        }

        private void OnActivated(object sender, WindowActivatedEventArgs args)
        {
            if (args.WindowActivationState == WindowActivationState.Deactivated)
                _appWindow.Hide();
        }
    }
}
