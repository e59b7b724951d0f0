using System;
using SmartSymbol.Services;
using Xunit;

namespace SmartSymbol.Tests;

/// <summary>
/// Off Windows no window can be created, so a Show call that passes its gate throws when it
/// creates the overlay window; one that returns quietly stopped at the gate.
/// </summary>
public class OverlayControllerTests
{
    [Theory]
    [InlineData("Caps")]
    [InlineData("Volume")]
    [InlineData("Brightness")]
    public void EachHintReachesTheWindowOnlyWhenItsSettingIsOn(string hint)
    {
        var overlay = new OverlayController(null!);
        Action<bool> setting = hint switch
        {
            "Caps" => on => App.CurrentSettings.CapsLockOsd = on,
            "Volume" => on => App.CurrentSettings.VolumeOsd = on,
            _ => on => App.CurrentSettings.BrightnessOsd = on,
        };
        Action show = hint switch
        {
            "Caps" => () => overlay.ShowCaps(true),
            "Volume" => () => overlay.ShowVolume(30, false),
            _ => () => overlay.ShowBrightness(70),
        };

        setting(false);
        show();

        setting(true);
        Assert.ThrowsAny<Exception>(show);
    }

    [Fact]
    public void VolumeHintWaitsWhileThePanelAdjustsTheVolume()
    {
        App.CurrentSettings.VolumeOsd = true;
        var overlay = new OverlayController(null!);

        overlay.MarkVolumeAdjusting(60_000);
        overlay.ShowVolume(40, false);

        // A new mark replaces the deadline; once it is reached, hints come through again.
        overlay.MarkVolumeAdjusting(0);
        Assert.ThrowsAny<Exception>(() => overlay.ShowVolume(40, false));
    }
}
