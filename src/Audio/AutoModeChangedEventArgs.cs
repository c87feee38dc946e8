/*
 * Event data that carries one flag, IsArmed, for an auto-mode change.
 */
namespace AirClip.Audio;

internal sealed class AutoModeChangedEventArgs : EventArgs
{
    public AutoModeChangedEventArgs(bool isArmed)
    {
        IsArmed = isArmed;
    }

    public bool IsArmed { get; }
}
