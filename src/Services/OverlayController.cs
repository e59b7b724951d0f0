/*
 * Shows brief on-screen indicators for Caps Lock, volume and brightness in one overlay window that
 * Ensure creates on first use and then reuses; each kind is gated by its own settings flag, read
 * at call time.
 */
using System;
using System.Threading;
using Microsoft.UI.Dispatching;

namespace SmartSymbol.Services;

/// <summary>
/// 浮动提示控制器：复用一个浮窗，按类型显示。
/// </summary>
public sealed class OverlayController
{
    private readonly DispatcherQueue _dispatcher;
    private OverlayWindow? _overlay;

    // 在此时刻之前不显示音量 OSD
    private long _volumeSuppressUntil;

    public OverlayController(DispatcherQueue dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public void ShowCaps(bool on)
    {
        if (!App.CurrentSettings.CapsLockOsd)
        {
            return;
        }
        var window = Ensure();
        window.SetContent(on ? OverlayIconKind.CapsLockOn : OverlayIconKind.CapsLockOff,
            "大写锁定", on ? "已开启" : "已关闭", -1);
    }

    public void ShowVolume(int percent, bool muted)
    {
        if (!App.CurrentSettings.VolumeOsd)
        {
            return;
        }
        if (Environment.TickCount64 < _volumeSuppressUntil)
        {
            return;
        }
        var window = Ensure();
        window.SetContent(muted ? OverlayIconKind.VolumeMute : OverlayIconKind.Volume,
            "音量", $"{percent}%", percent);
    }

    public void ShowBrightness(int percent)
    {
        if (!App.CurrentSettings.BrightnessOsd)
        {
            return;
        }
        var window = Ensure();
        window.SetContent(OverlayIconKind.Brightness, "亮度", $"{percent}%", percent);
    }

    public void ShowPreview()
    {
        // Uses fixed sample values and skips the settings checks, so the preview appears even when
        // the volume indicator is turned off.
        Ensure().SetContent(OverlayIconKind.Volume, "音量", "55%", 55);
    }

    // 音量调节期间暂时抑制音量 OSD
    public void MarkVolumeAdjusting(int suppressMs = 700)
    {
        // Example: a call at tick 10000 with the default 700 sets the deadline to 10700, and
        // ShowVolume drops updates until then; a later call replaces the deadline rather than
        // adding to it.
        Interlocked.Exchange(ref _volumeSuppressUntil, Environment.TickCount64 + suppressMs);
    }

    private OverlayWindow Ensure()
    {
        _overlay ??= new OverlayWindow();
        return _overlay;
    }
}
