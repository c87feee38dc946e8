// Stands in for Windows' WASAPI playback (NAudio.Wave.WasapiOut): plays in real time into a WAV file
// in the endpoint folder's played/ subfolder.
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

public class WasapiOut : IWavePlayer
{
    private readonly string _folder;
    private readonly SynchronizationContext? _syncContext = SynchronizationContext.Current;
    private IWaveProvider? _source;
    private Thread? _thread;
    private volatile PlaybackState _state = PlaybackState.Stopped;

    /// <summary>
    /// The share mode, event sync flag and latency are ignored in this stub; NAudio's WasapiOut
    /// uses them to initialize its audio client.
    /// </summary>
    public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency) =>
        _folder = device.Folder;

    /// <summary>
    /// Only stored here: the written WAV is never scaled by it, whereas setting Volume on NAudio's
    /// WasapiOut changes the playback level.
    /// </summary>
    public float Volume { get; set; } = 1f;

    public PlaybackState PlaybackState => _state;

    public WaveFormat OutputWaveFormat => _source?.WaveFormat ?? throw new InvalidOperationException("Not initialized");

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => _source = waveProvider;

    public void Play()
    {
        var source = _source ?? throw new InvalidOperationException("Must call Init first");
        if (_state == PlaybackState.Stopped)
        {
            _thread = new Thread(() => PlayThread(source)) { IsBackground = true, Name = "WASAPI playback" };
            _state = PlaybackState.Playing;
            _thread.Start();
        }
        _state = PlaybackState.Playing;
    }

    public void Pause()
    {
        if (_state == PlaybackState.Playing) _state = PlaybackState.Paused;
    }

    public void Stop()
    {
        if (_state == PlaybackState.Stopped) return;
        _state = PlaybackState.Stopped;
        _thread?.Join();
        _thread = null;
    }

    public void Dispose() => Stop();

    /// <summary>Writes 10 ms of the source for each 10 ms of real time while playing.</summary>
    private void PlayThread(IWaveProvider source)
    {
        Exception? error = null;
        try
        {
            var played = Directory.CreateDirectory(Path.Combine(_folder, "played")).FullName;
            using var writer = new WaveFileWriter(Path.Combine(played, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}.wav"), source.WaveFormat);
            var buffer = new byte[source.WaveFormat.AverageBytesPerSecond / 100 / source.WaveFormat.BlockAlign * source.WaveFormat.BlockAlign];
            var clock = Stopwatch.StartNew();
            long written = 0;
            while (_state != PlaybackState.Stopped)
            {
                var paused = _state == PlaybackState.Paused;
                for (; written < clock.ElapsedMilliseconds / 10; written++)
                {
                    if (!paused) writer.Write(buffer, 0, source.Read(buffer, 0, buffer.Length));
                }
                Thread.Sleep(2);
            }
        }
        catch (Exception ex)
        {
            error = ex;
            _state = PlaybackState.Stopped;
        }
        void Raise(object? _) => PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
        if (_syncContext is null) Raise(null);
        else _syncContext.Post(Raise, null);
    }
}
