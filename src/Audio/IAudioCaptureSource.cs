using NAudio.Wave;

namespace AirClip.Audio;

/// <summary>
/// A running capture the engine reads packets from: loopback, VB-CABLE or microphone.
/// </summary>
internal interface IAudioCaptureSource : IDisposable
{
    string DeviceName { get; }

    WaveFormat WaveFormat { get; }

    event EventHandler<WaveInEventArgs>? DataAvailable;

    event EventHandler<StoppedEventArgs>? RecordingStopped;

    void Start();

    void Stop();
}
