using System;
using System.IO;
using System.Runtime.CompilerServices;
using SmartSymbol.Services;
using Xunit;

// Both test classes change shared state (the settings file, App.CurrentSettings).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartSymbol.Tests;

public class SettingsServiceTests
{
    private static readonly string ConfigDir =
        Path.Combine(Path.GetTempPath(), "SmartSymbol.Tests-" + Environment.ProcessId);

    // SettingsService reads its folder once, so the redirect must come before its first use.
    // Off Windows ApplicationData is $XDG_CONFIG_HOME, and only when that folder exists.
    [ModuleInitializer]
    internal static void RedirectConfig()
    {
        Directory.CreateDirectory(ConfigDir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigDir);
    }

    private static string SettingsFile => Path.Combine(ConfigDir, "SmartSymbol", "settings.json");

    public SettingsServiceTests()
    {
        // Windows has no per-process redirect of %APPDATA%: stop before touching real settings.
        Assert.Equal(ConfigDir, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
    }

    [Fact]
    public void SaveThenLoadGivesBackTheSavedValues()
    {
        var saved = new AppSettings
        {
            TrayMedia = true,
            AutoStart = true,
            VolumeOsd = false,
            Theme = "Dark",
            OverlayPosition = "Top",
        };
        SettingsService.Save(saved);

        var loaded = SettingsService.Load();
        Assert.True(loaded.TrayMedia);
        Assert.True(loaded.AutoStart);
        Assert.False(loaded.VolumeOsd);
        Assert.True(loaded.CapsLockOsd);
        Assert.Equal("Dark", loaded.Theme);
        Assert.Equal("Top", loaded.OverlayPosition);
    }

    [Fact]
    public void PropertiesMissingFromTheFileLoadAtTheirDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, "{ \"Theme\": \"Light\", \"CapsLockOsd\": false }");

        var loaded = SettingsService.Load();
        Assert.Equal("Light", loaded.Theme);
        Assert.False(loaded.CapsLockOsd);
        Assert.True(loaded.BrightnessOsd);
        Assert.False(loaded.TrayMedia);
        Assert.Equal("Bottom", loaded.OverlayPosition);
    }

    [Fact]
    public void MalformedJsonLoadsDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, "{ \"Theme\": \"Dark\", ");

        var loaded = SettingsService.Load();
        Assert.Equal("System", loaded.Theme);
        Assert.True(loaded.VolumeOsd);
        Assert.Equal("Bottom", loaded.OverlayPosition);
    }
}
