/*
 * Asks the Windows media transport session manager for the current playback session and turns its
 * title and artist into one display string, or returns null when there is no session, no title or
 * no metadata.
 */
using System;
using System.Threading.Tasks;
using Windows.Media.Control;

namespace SmartSymbol.Services;

/// <summary>
/// 读取系统媒体传输控制当前会话的曲目信息。
/// </summary>
public static class MediaSessionService
{
    public static async Task<string?> GetCurrentTrackAsync()
    {
        // Any exception from the WinRT calls is swallowed and reported as null, so callers treat a
        // failure the same as no media playing.
        try
        {
            GlobalSystemMediaTransportControlsSessionManager manager =
                await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            if (manager is null)
            {
                return null;
            }

            GlobalSystemMediaTransportControlsSession? session = manager.GetCurrentSession();
            if (session is null)
            {
                return null;
            }

            GlobalSystemMediaTransportControlsSessionMediaProperties info =
                await session.TryGetMediaPropertiesAsync();
            if (info is null)
            {
                return null;
            }

            string? title = info.Title?.Trim();
            string? artist = info.Artist?.Trim();
            if (string.IsNullOrEmpty(title))
            {
                return null;
            }

            // Example: title "Song" with artist "Band" gives "Song — Band"; a blank or missing
            // artist gives just "Song".
            return string.IsNullOrEmpty(artist) ? title : $"{title} — {artist}";
        }
        catch
        {
            return null;
        }
    }
}
