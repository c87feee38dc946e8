// TEMPORARY compile skeleton; replaced by the real stand-in.
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }
    public enum Role { Console, Multimedia, Communications }
    [Flags] public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }
    public enum AudioClientShareMode { Shared, Exclusive }

    public class MMDevice : IDisposable
    {
        public string FriendlyName => throw new NotImplementedException();
        public string ID => throw new NotImplementedException();
        public AudioSessionManager AudioSessionManager => throw new NotImplementedException();
        public void Dispose() { }
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>
    {
        public int Count => throw new NotImplementedException();
        public MMDevice this[int index] => throw new NotImplementedException();
        public IEnumerator<MMDevice> GetEnumerator() => throw new NotImplementedException();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MMDeviceEnumerator : IDisposable
    {
        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask) => throw new NotImplementedException();
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) => throw new NotImplementedException();
        public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role) => throw new NotImplementedException();
        public void Dispose() { }
    }

    public class AudioSessionManager
    {
        public SessionCollection Sessions => throw new NotImplementedException();
        public void RefreshSessions() { }
    }

    public class SessionCollection
    {
        public int Count => throw new NotImplementedException();
        public AudioSessionControl this[int index] => throw new NotImplementedException();
    }

    public class AudioSessionControl : IDisposable
    {
        public bool IsSystemSoundsSession => throw new NotImplementedException();
        public SimpleAudioVolume SimpleAudioVolume => throw new NotImplementedException();
        public void Dispose() { }
    }

    public class SimpleAudioVolume
    {
        public float Volume { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    }

    public class WasapiCapture : IWaveIn
    {
        public WasapiCapture(MMDevice captureDevice) { }
        public AudioClientShareMode ShareMode { get; set; }
        public virtual WaveFormat WaveFormat { get => throw new NotImplementedException(); set { } }
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;
        public void StartRecording() => throw new NotImplementedException();
        public void StopRecording() => throw new NotImplementedException();
        public void Dispose() { }
    }
}

namespace NAudio.Wave
{
    using NAudio.CoreAudioApi;

    public class WasapiLoopbackCapture : WasapiCapture
    {
        public WasapiLoopbackCapture(MMDevice captureDevice) : base(captureDevice) { }
    }

    public class WasapiOut : IWavePlayer
    {
        public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency) { }
        public float Volume { get; set; }
        public PlaybackState PlaybackState => throw new NotImplementedException();
        public WaveFormat OutputWaveFormat => throw new NotImplementedException();
        public event EventHandler<StoppedEventArgs>? PlaybackStopped;
        public void Init(IWaveProvider waveProvider) => throw new NotImplementedException();
        public void Play() => throw new NotImplementedException();
        public void Pause() => throw new NotImplementedException();
        public void Stop() => throw new NotImplementedException();
        public void Dispose() { }
    }

    public class MediaFoundationEncoder
    {
        public static void EncodeToMp3(IWaveProvider inputProvider, string outputFile, int desiredBitRate = 192000) => throw new NotImplementedException();
    }
}
