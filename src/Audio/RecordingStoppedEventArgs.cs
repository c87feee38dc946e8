/*
 * Event data for a finished recording: its file path, duration, size in bytes and an auto-mode
 * flag. RecordingManager creates it without the flag, so it is false there.
 */
namespace AirClip.Audio;

internal sealed class RecordingStoppedEventArgs : EventArgs
{
    public RecordingStoppedEventArgs(
        string filePath,
        TimeSpan duration,
        long fileSize,
        bool isAutoMode = false)
    {
        FilePath = filePath;
        Duration = duration;
        FileSize = fileSize;
        IsAutoMode = isAutoMode;
    }

    public string FilePath { get; }

    public TimeSpan Duration { get; }

    public long FileSize { get; }

    public bool IsAutoMode { get; }
}
