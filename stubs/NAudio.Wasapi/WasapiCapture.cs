// Stands in for Windows' WASAPI shared-mode capture (NAudio.CoreAudioApi.WasapiCapture): plays the
// *.wav files queued in the endpoint folder as 10 ms packets in real time, silence otherwise.
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace NAudio.CoreAudioApi;

public class WasapiCapture : IWaveIn
{
    private readonly string _folder;
    private readonly SynchronizationContext? _syncContext = SynchronizationContext.Current;
    private volatile bool _stopRequested;
    private Thread? _thread;
    private string? _playingPath;
    private WaveFileReader? _reader;
    private ISampleProvider? _source;

    public WasapiCapture(MMDevice captureDevice) => _folder = captureDevice.Folder;

    /// <summary>
    /// Only stored in this stub, which always captures in shared mode at the fixed mix format;
    /// NAudio's WasapiCapture initializes its audio client with this mode, so Exclusive changes how
    /// the device is opened there.
    /// </summary>
    public AudioClientShareMode ShareMode { get; set; }

    /// <summary>The shared mix format of every endpoint.</summary>
    public virtual WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        if (_thread is not null) throw new InvalidOperationException("Previous recording still in progress");
        _stopRequested = false;
        _thread = new Thread(CaptureThread) { IsBackground = true, Name = "WASAPI capture" };
        _thread.Start();
    }

    public void StopRecording() => _stopRequested = true;

    public void Dispose()
    {
        StopRecording();
        _thread?.Join();
    }

    private void CaptureThread()
    {
        Exception? error = null;
        var clock = Stopwatch.StartNew();
        long sent = 0;
        var samples = new float[WaveFormat.SampleRate / 100 * WaveFormat.Channels];
        try
        {
            while (!_stopRequested)
            {
                // A vanished folder is an unplugged device: Windows' AUDCLNT_E_DEVICE_INVALIDATED.
                if (!Directory.Exists(_folder))
                    throw new COMException("The audio endpoint device has been invalidated.", unchecked((int)0x88890004));
                for (; sent < clock.ElapsedMilliseconds / 10 && !_stopRequested; sent++)
                {
                    var filled = 0;
                    while (filled < samples.Length)
                    {
                        if (_source is null && !OpenNext()) break;
                        var read = _source!.Read(samples, filled, samples.Length - filled);
                        filled += read;
                        if (read == 0)
                        {
                            _reader!.Dispose();
                            File.Delete(_playingPath!);
                            _source = null;
                        }
                    }
                    Array.Clear(samples, filled, samples.Length - filled);
                    var bytes = new byte[samples.Length * 4];
                    Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
                    DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
                }
                Thread.Sleep(2);
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }
        _reader?.Dispose();
        _source = null;
        _thread = null;
        void Raise(object? _) => RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        if (_syncContext is null) Raise(null);
        else _syncContext.Post(Raise, null);
    }

    /// <summary>Opens the oldest-named queued WAV, converted to the mix format; a file written in
    /// the last 200 ms waits so a copy in progress is not read half-way.</summary>
    private bool OpenNext()
    {
        var next = Directory.GetFiles(_folder, "*.wav").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
        if (next is null || DateTime.UtcNow - File.GetLastWriteTimeUtc(next) < TimeSpan.FromMilliseconds(200)) return false;
        _playingPath = next;
        _reader = new WaveFileReader(next);
        var source = _reader.ToSampleProvider();
        if (source.WaveFormat.Channels == 1) source = new MonoToStereoSampleProvider(source);
        else if (source.WaveFormat.Channels > 2) source = new MultiplexingSampleProvider([source], 2);
        _source = source.WaveFormat.SampleRate == WaveFormat.SampleRate ? source : new WdlResamplingSampleProvider(source, WaveFormat.SampleRate);
        return true;
    }
}
