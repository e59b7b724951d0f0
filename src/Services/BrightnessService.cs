using System;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;

namespace SmartSymbol.Services;

/// <summary>
/// 屏幕亮度：监听 WMI 亮度变化事件（笔记本内置屏等支持 WMI 调光的显示器）。
/// </summary>
public sealed class BrightnessService : IDisposable
{
    private readonly DispatcherQueue _dispatcher;
    private ManagementEventWatcher? _watcher;

    /// <summary>
    /// Raised on a WMI thread with the new brightness in percent.
    /// </summary>
    public event Action<int>? BrightnessChanged;

    public BrightnessService(DispatcherQueue dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public void Start()
    {
        if (_watcher is not null)
        {
            return;
        }
        var watcher = new ManagementEventWatcher(new ManagementScope(@"root\WMI"),
            new EventQuery("SELECT * FROM WmiMonitorBrightnessEvent"));
        watcher.EventArrived += OnEventArrived;
        try
        {
            watcher.Start();
            _watcher = watcher;
        }
        catch (Exception ex) when (ex is ManagementException or COMException)
        {
            // Most desktop monitors expose no WMI brightness class; the service stays idle
            // rather than failing the launch.
            watcher.Dispose();
        }
    }

    private void OnEventArrived(object sender, EventArrivedEventArgs e)
    {
        BrightnessChanged?.Invoke(Convert.ToInt32(e.NewEvent["Brightness"]));
    }

    public void Dispose()
    {
        if (_watcher is null)
        {
            return;
        }
        _watcher.EventArrived -= OnEventArrived;
        _watcher.Stop();
        _watcher.Dispose();
        _watcher = null;
    }
}
