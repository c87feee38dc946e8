/*
 * Wraps a WASAPI loopback capture of one audio device behind IAudioCaptureSource, so the device's
 * output is recorded as input. The events are custom accessors that attach handlers directly to
 * the underlying capture object. Start, Stop and Dispose pass straight through to it.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace AirClip.Audio;

internal sealed class LoopbackCaptureSource : IAudioCaptureSource
{
    private readonly WasapiLoopbackCapture _capture;

    public LoopbackCaptureSource(MMDevice device)
    {
        // The name is read once at construction and does not follow later renames of the device.
        DeviceName = device.FriendlyName;
        _capture = new WasapiLoopbackCapture(device);
    }

    public string DeviceName { get; }
    /// <summary>
    /// The format comes from the capture object, so it is the device's mix format and is not chosen
    /// here.
    /// </summary>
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
