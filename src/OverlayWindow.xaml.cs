using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using SmartSymbol.Interop;
using System;
using WinRT.Interop;

namespace SmartSymbol
{
    /// <summary>
    /// 屏幕提示浮窗：图标、标题、数值与进度条，置顶显示且不抢焦点，片刻后自动隐藏。
    /// </summary>
    public sealed partial class OverlayWindow : Window
    {
        private readonly nint _hwnd;
        private readonly AppWindow _appWindow;
        private readonly DispatcherQueueTimer _hideTimer;
        private const int WidthDip = 300;
        private const int HeightDip = 84;
        // Gap between the hint and the top or bottom edge of the work area.
        private const int EdgeDip = 64;

        public OverlayWindow()
        {
            InitializeComponent();
            _hwnd = WindowNative.GetWindowHandle(this);
            var id = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(_hwnd);
            _appWindow = AppWindow.GetFromWindowId(id);
            _appWindow.IsShownInSwitchers = false;
            if (_appWindow.Presenter is OverlappedPresenter op) op.SetBorderAndTitleBar(false, false);
            _appWindow.Title = "SmartSymbol 屏幕提示";
            _hideTimer = DispatcherQueue.CreateTimer();
            _hideTimer.Interval = TimeSpan.FromMilliseconds(1600);
            _hideTimer.IsRepeating = false;
            _hideTimer.Tick += (_, _) => _appWindow.Hide();
        }

        /// <summary>
        /// A percent below zero hides the level bar (the Caps Lock hint has none).
        /// </summary>
        public void SetContent(OverlayIconKind kind, string title, string text, int percent)
        {
            RootBorder.RequestedTheme = App.Theme.EffectiveElementTheme;
            KindIcon.Glyph = kind switch
            {
                OverlayIconKind.CapsLockOn => "\uE752",
                OverlayIconKind.CapsLockOff => "\uE765",
                OverlayIconKind.VolumeMute => "\uE74F",
                OverlayIconKind.Brightness => "\uE706",
                _ => "\uE767",
            };
            TitleText.Text = title;
            ValueText.Text = text;
            LevelBar.Visibility = percent >= 0 ? Visibility.Visible : Visibility.Collapsed;
            LevelBar.Value = Math.Clamp(percent, 0, 100);

            // Sizes are in DIPs at 96 DPI, scaled to the window's DPI as in VolumePopupWindow.
            double scale = NativeMethods.GetDpiForWindow(_hwnd) / 96.0;
            int width = (int)(WidthDip * scale), height = (int)(HeightDip * scale);
            int edge = (int)(EdgeDip * scale);
            var area = NativeMethods.GetWorkAreaOfCursor();
            int x = area.Left + (area.Right - area.Left - width) / 2;
            int y = App.CurrentSettings.OverlayPosition switch
            {
                "Top" => area.Top + edge,
                "Center" => area.Top + (area.Bottom - area.Top - height) / 2,
                _ => area.Bottom - height - edge,
            };
            const uint flags = 0x0010; // SWP_NOACTIVATE
            // A handle of -1 places the window topmost; showing it without activation keeps
            // the focus in the window the user is typing in.
            NativeMethods.SetWindowPos(_hwnd, new IntPtr(-1), x, y, width, height, flags);
            _appWindow.Show(false);

            // Restarted on every call, so a held volume key keeps one hint up.
            _hideTimer.Stop();
            _hideTimer.Start();
        }
    }
}
