namespace AirClip.Config;

/// <summary>
/// Values are the RegisterHotKey modifier flags MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN.
/// </summary>
[Flags]
internal enum HotkeyModifiers
{
    None = 0,
    Alt = 1,
    Ctrl = 2,
    Shift = 4,
    Win = 8
}
