// TEMPORARY skeleton
using AirClip.Logging;
using NAudio.CoreAudioApi;
namespace AirClip.Audio;
internal static class AudioDeviceFinder
{
    public static MMDevice? FindLoopbackDevice(string name, AppLogger logger) => throw new NotImplementedException();
    public static MMDevice? FindPlaybackDevice(string name, AppLogger logger) => throw new NotImplementedException();
    public static MMDevice? FindCaptureDevice(string name, AppLogger logger) => throw new NotImplementedException();
    public static MMDevice? FindMicrophoneDevice(string name, AppLogger logger) => throw new NotImplementedException();
}
