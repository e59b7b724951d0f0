using System;
using Microsoft.UI.Dispatching;
using NAudio.CoreAudioApi;

namespace SmartSymbol.Services;

/// <summary>
/// 系统音量：默认播放设备的音量读写与变化通知（WASAPI）。
/// </summary>
public sealed class AudioVolumeService : IDisposable
{
    private readonly DispatcherQueue _dispatcher;
    private MMDeviceEnumerator? _enumerator;
    private MMDevice? _device;
    private AudioEndpointVolume? _volume;

    /// <summary>
    /// Raised on a WASAPI thread with the mute state and the volume in percent (0–100).
    /// </summary>
    public event Action<bool, int>? VolumeChanged;

    public AudioVolumeService(DispatcherQueue dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public void Start()
    {
        if (_volume is not null)
        {
            return;
        }
        _enumerator = new MMDeviceEnumerator();
        // A PC without a playback device still starts; the service then stays idle.
        if (!_enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
        {
            return;
        }
        _device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        _volume = _device.AudioEndpointVolume;
        _volume.OnVolumeNotification += OnVolumeNotification;
    }

    private void OnVolumeNotification(AudioVolumeNotificationData data)
    {
        VolumeChanged?.Invoke(data.Muted, ToPercent(data.MasterVolume));
    }

    public (bool muted, int volume) GetVolume()
    {
        if (_volume is null)
        {
            return (false, 0);
        }
        return (_volume.Mute, ToPercent(_volume.MasterVolumeLevelScalar));
    }

    /// <summary>
    /// The panel's slider passes unmute = true: like the Windows volume slider, moving it
    /// turns sound back on.
    /// </summary>
    public void SetVolume(int percent, bool unmute)
    {
        if (_volume is null)
        {
            return;
        }
        _volume.MasterVolumeLevelScalar = Math.Clamp(percent, 0, 100) / 100f;
        if (unmute && _volume.Mute)
        {
            _volume.Mute = false;
        }
    }

    public void ToggleMute()
    {
        if (_volume is null)
        {
            return;
        }
        _volume.Mute = !_volume.Mute;
    }

    private static int ToPercent(float scalar) => (int)Math.Round(scalar * 100);

    public void Dispose()
    {
        if (_volume is not null)
        {
            _volume.OnVolumeNotification -= OnVolumeNotification;
        }
        _volume = null;
        _device?.Dispose();
        _device = null;
        _enumerator?.Dispose();
        _enumerator = null;
    }
}
