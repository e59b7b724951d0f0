/*
 * Applies the chosen light, dark or system theme to each registered window root and raises
 * ThemeChanged after every application. It listens for system color changes through UISettings
 * and, only while the setting is System, reapplies on the dispatcher thread; Dispose detaches that
 * listener.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Windows.UI.ViewManagement;

namespace SmartSymbol.Services;

/// <summary>
/// 主题联动：监听系统颜色变化，跟随系统时同步深浅色到已附加的窗口。
/// </summary>
public sealed class ThemeService : IDisposable
{
    private readonly DispatcherQueue _dispatcher;
    private readonly AppSettings _settings;
    private readonly UISettings _uiSettings = new();
    private readonly List<FrameworkElement> _roots = new();

    public event Action? ThemeChanged;

    public ThemeService(DispatcherQueue dispatcher, AppSettings settings)
    {
        _dispatcher = dispatcher;
        _settings = settings;
        _uiSettings.ColorValuesChanged += OnColorValuesChanged;
    }

    /// <summary>
    /// Any value other than Light or Dark, including System, maps to Default, which lets XAML
    /// follow the OS theme.
    /// </summary>
    public ElementTheme EffectiveElementTheme => _settings.Theme switch
    {
        "Light" => ElementTheme.Light,
        "Dark" => ElementTheme.Dark,
        _ => ElementTheme.Default,
    };

    public bool IsDarkEffective => _settings.Theme switch
    {
        "Light" => false,
        "Dark" => true,
        _ => IsSystemDark(),
    };

    private bool IsSystemDark()
    {
        try
        {
            var bg = _uiSettings.GetColorValue(UIColorType.Background);
            // Weighted luma: a background of (32,32,32) gives 32 and counts as dark, while white
            // gives 255 and counts as light.
            double lum = bg.R * 0.299 + bg.G * 0.587 + bg.B * 0.114;
            return lum < 128;
        }
        catch
        {
            return true;
        }
    }

    public void AttachWindow(FrameworkElement root)
    {
        _roots.Add(root);
        Apply();
    }

    public void Apply()
    {
        ElementTheme effective = EffectiveElementTheme;
        foreach (var root in _roots)
        {
            root.RequestedTheme = effective;
        }
        ThemeChanged?.Invoke();
    }

    private void OnColorValuesChanged(UISettings sender, object args)
    {
        if (_settings.Theme != "System")
        {
            return;
        }
        // Queues Apply onto the dispatcher, so RequestedTheme is set on that queue's thread rather
        // than on the thread that raised the event.
        _dispatcher.TryEnqueue(Apply);
    }

    public void Dispose()
    {
        _uiSettings.ColorValuesChanged -= OnColorValuesChanged;
    }
}
