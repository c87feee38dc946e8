/*
 * Immutable positional records that hold application settings, with AppConfig nesting one record
 * per settings area so the whole configuration travels as one value.
 */
namespace AirClip.Config
{
    /// <summary>
    /// Positional record properties are init-only, so a changed configuration is made as a copy
    /// with a with-expression.
    /// </summary>
    internal sealed record AppConfig(
        AudioConfig Audio,
        MicrophoneConfig Microphone,
        RecordingConfig Recording,
        AutoModeConfig AutoMode,
        HotkeyConfig Hotkeys,
        GeneralAppConfig App,
        MiniDeckConfig MiniDeck);

    /// <summary>
    /// The record checks no ranges on volume, sample rate, channels or buffer length.
    /// </summary>
    internal sealed record AudioConfig(
        CaptureMode CaptureMode,
        string LoopbackDevice,
        string CaptureDevice,
        string MonitorDevice,
        bool EnableMonitor,
        bool SuppressSystemSoundsWhileRecording,
        int MonitorVolume,
        int SampleRate,
        int Channels,
        int BufferMilliseconds);

    internal sealed record MicrophoneConfig(
        bool IncludeMicrophone,
        string MicrophoneDevice,
        double MicrophoneGainDb,
        bool Muted);

    /// <summary>
    /// RecordMode is a plain string, so any value is accepted here unchecked.
    /// </summary>
    internal sealed record RecordingConfig(
        string RecordMode,
        string OutputFolder,
        RecordingQuality RecordingQuality,
        string Prefix,
        string FileNamePattern,
        bool AutoCreateFolder,
        int PreRollMilliseconds,
        int SnapBackSeconds,
        int CueResumePreRollMilliseconds,
        bool OpenFolderAfterSave);
}
