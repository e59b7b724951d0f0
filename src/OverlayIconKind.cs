namespace SmartSymbol;

/// <summary>
/// 浮动提示的图标类型。
/// </summary>
public enum OverlayIconKind
{
    CapsLockOn,
    CapsLockOff,
    Volume,
    VolumeMute,
    Brightness,
}
