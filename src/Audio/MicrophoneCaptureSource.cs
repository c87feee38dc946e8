/*
 * Wraps a WASAPI capture of an input device behind IAudioCaptureSource. Subscriptions to
 * DataAvailable and RecordingStopped go straight onto the wrapped capture object, and Start, Stop
 * and Dispose delegate to it one-to-one.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace AirClip.Audio;

internal class MicrophoneCaptureSource : IAudioCaptureSource
{
    private readonly WasapiCapture _capture;

    public MicrophoneCaptureSource(MMDevice device)
    {
        DeviceName = device.FriendlyName;
        // Shared mode lets other applications keep using the device while this capture runs, and
        // the capture uses the format the device shares.
        _capture = new WasapiCapture(device)
        {
            ShareMode = AudioClientShareMode.Shared
        };
    }

    public string DeviceName { get; }
    public WaveFormat WaveFormat => _capture.WaveFormat;

    public event EventHandler<WaveInEventArgs>? DataAvailable
    {
        add { _capture.DataAvailable += value; }
        remove { _capture.DataAvailable -= value; }
    }

    public event EventHandler<StoppedEventArgs>? RecordingStopped
    {
        add { _capture.RecordingStopped += value; }
        remove { _capture.RecordingStopped -= value; }
    }

    public void Start()
    {
        _capture.StartRecording();
    }

    public void Stop()
    {
        _capture.StopRecording();
    }

    public void Dispose()
    {
        _capture.Dispose();
    }
}
