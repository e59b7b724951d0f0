/*
 * Stores the app's user settings as indented JSON in a SmartSymbol folder under the roaming
 * application data directory, and falls back to defaults whenever the file is missing or cannot be
 * read.
 */
using System;
using System.IO;
using System.Text.Json;

namespace SmartSymbol.Services;

/// <summary>
/// Properties absent from the JSON keep these initializer defaults, because the deserializer starts
/// from a new instance and only sets the values it finds.
/// </summary>
public sealed class AppSettings
{
    public bool TrayMedia { get; set; }          // 托盘媒体信息（默认关闭）
    public bool AutoStart { get; set; }          // 登录后自启动
    public bool CapsLockOsd { get; set; } = true;
    public bool VolumeOsd { get; set; } = true;
    public bool BrightnessOsd { get; set; } = true;
    public string Theme { get; set; } = "System";        // System / Light / Dark
    public string OverlayPosition { get; set; } = "Bottom"; // Top / Bottom
}

public static class SettingsService
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SmartSymbol");
    private static readonly string FilePath = Path.Combine(Dir, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                var settings = JsonSerializer.Deserialize<AppSettings>(json);
                if (settings is not null)
                {
                    return settings;
                }
            }
        }
        catch
        {
        }

        // Reached when the file does not exist, when reading or parsing throws, or when the file
        // holds the JSON literal null.
        return new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            string json = JsonSerializer.Serialize(settings,
                new JsonSerializerOptions { WriteIndented = true });
            // Write failures are swallowed, so the caller gets no signal that the settings were
            // not stored.
            File.WriteAllText(FilePath, json);
        }
        catch
        {
        }
    }
}
