namespace AirClip.Audio;

/// <summary>
/// Engine states; Idle is the status before Start.
/// </summary>
internal enum AirClipStatus
{
    Idle,
    Monitoring,
    StartRecordingPending,
    Recording,
    Paused,
    AutoPaused,
    Armed,
    AutoArmed,
    OneShotWaiting,
    OneShotRecording,
    SnapBackRecording,
    CuePaused,
    Error
}
