/*
 * Records one take at a time to disk and can reshape it into another format. Start opens a
 * WaveFileWriter and a queue, queues any pre-roll audio, and starts a background task that drains
 * the queue into the file. Write and WriteBuffered add more chunks under the lock. Stop clears the
 * take's state under the lock, then outside it closes the queue, waits for the writer task and
 * finalizes the file. When the quality preset does not keep the capture format, the take is first
 * written as a temporary WAV. That WAV is converted to the final path and deleted.
 * RecordingStopped fires only once a file exists to report.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using AirClip.Config;
using AirClip.Logging;
using AirClip.Utils;
using System.Collections.Concurrent;

namespace AirClip.Audio;

internal sealed class RecordingManager : IDisposable
{
    /// <summary>
    /// Guards every mutable field below. Stop holds it only long enough to take and clear the
    /// take's state, then does its file work outside it.
    /// </summary>
    private readonly object _syncRoot = new();
    private RecordingConfig _config;
    private readonly AppLogger _logger;
    /// <summary>
    /// Non-null exactly while a take is active. IsRecording and every public method use it as the
    /// "recording" test.
    /// </summary>
    private WaveFileWriter? _writer;
    /// <summary>
    /// Carries chunks from capture callers to the writer task, so disk writes happen off the
    /// callers' threads and outside the lock.
    /// </summary>
    private BlockingCollection<WriteChunk>? _writeQueue;
    private Task? _writerTask;
    private DateTime _recordingStartedAt;
    private string? _currentPath;
    /// <summary>
    /// Equal to _currentPath when the preset keeps the capture format. Otherwise it is a uniquely
    /// named WAV under the temp folder.
    /// </summary>
    private string? _writerPath;
    private RecordingQuality _recordingQuality;
    private bool _paused;

    public RecordingManager(RecordingConfig config, AppLogger logger)
    {
        _config = config;
        _logger = logger;
    }

    public event EventHandler<RecordingStoppedEventArgs>? RecordingStopped;

    public void UpdateConfig(RecordingConfig config)
    {
        lock (_syncRoot)
        {
            _config = config;
        }
    }

    public bool IsRecording
    {
        get
        {
            lock (_syncRoot)
            {
                return _writer is not null;
            }
        }
    }

    public bool IsPaused
    {
        get
        {
            lock (_syncRoot)
            {
                return _paused;
            }
        }
    }

    public void Start(
        WaveFormat waveFormat,
        IReadOnlyList<byte[]> preRollChunks)
    {
        lock (_syncRoot)
        {
            // A second Start during a take is ignored, not restarted.
            if (_writer is not null)
            {
                return;
            }

            // The folder check runs before any field changes, so a throw here leaves the manager
            // idle.
            if (!Directory.Exists(_config.OutputFolder))
            {
                if (!_config.AutoCreateFolder)
                {
                    throw new DirectoryNotFoundException(_config.OutputFolder);
                }

                Directory.CreateDirectory(_config.OutputFolder);
            }

            var qualityPreset = RecordingQualityPresets.Get(_config.RecordingQuality);
            _recordingQuality = _config.RecordingQuality;
            _currentPath = FileNameBuilder.BuildUniquePath(_config);
            _writerPath = qualityPreset.UseOriginalCaptureFormat
                ? _currentPath
                : BuildTempWavPath(_currentPath);

            _writer = new WaveFileWriter(_writerPath, waveFormat);
            _writeQueue = new BlockingCollection<WriteChunk>();
            _paused = false;

            var preRollBytes = 0;
            // Pre-roll is queued before the writer task starts, so it lands at the start of the
            // file. These arrays are queued as given, not copied.
            foreach (var chunk in preRollChunks)
            {
                _writeQueue.Add(new WriteChunk(chunk));
                preRollBytes += chunk.Length;
            }

            // The task captures its own references, so it keeps draining the right writer and
            // queue after Stop nulls the fields.
            var writer = _writer;
            var queue = _writeQueue;
            _writerTask = Task.Run(() => WriteQueuedAudio(writer, queue));

            _recordingStartedAt = DateTime.Now;
            _logger.Info($"Recording started: {_currentPath} quality={_config.RecordingQuality} temp={_writerPath} preRollBytes={preRollBytes}");
        }
    }

    public void Write(byte[] buffer, int offset, int count)
    {
        lock (_syncRoot)
        {
            // Audio that arrives while paused is dropped, not held for later.
            if (_paused || _writeQueue is null || _writer is null || count <= 0)
            {
                return;
            }

            // Copied because the caller's buffer may be reused once this returns, while the queue
            // is drained later on another thread.
            var snapshot = new byte[count];
            Buffer.BlockCopy(buffer, offset, snapshot, 0, count);
            _writeQueue.Add(new WriteChunk(snapshot));
        }
    }

    public void WriteBuffered(IReadOnlyList<byte[]> chunks)
    {
        lock (_syncRoot)
        {
            // This path does not check the pause flag, so buffered audio is appended even while
            // paused. Empty chunks are skipped, but the log still counts them in chunks.
            if (_writeQueue is null || _writer is null || chunks.Count == 0)
            {
                return;
            }

            var bytes = 0;
            foreach (var chunk in chunks)
            {
                if (chunk.Length == 0)
                {
                    continue;
                }

                _writeQueue.Add(new WriteChunk(chunk));
                bytes += chunk.Length;
            }

            _logger.Info($"Recording buffered audio appended: chunks={chunks.Count} bytes={bytes}");
        }
    }

    public void SetPaused(bool paused)
    {
        lock (_syncRoot)
        {
            // Outside a take this does nothing, and Start clears the flag, so no pause state
            // carries into the next take.
            if (_writer is null)
            {
                return;
            }

            _paused = paused;
            _logger.Info(paused ? "Recording paused" : "Recording resumed");
        }
    }

    public void Stop()
    {
        RecordingStoppedEventArgs? stopped = null;
        WaveFileWriter? writer;
        BlockingCollection<WriteChunk>? queue;
        Task? task;
        TimeSpan duration;
        string? currentPath;
        string? writerPath;
        RecordingQualityPreset qualityPreset;

        lock (_syncRoot)
        {
            if (_writer is null)
            {
                return;
            }

            // Clearing the fields inside the lock makes the take unreachable to Write and lets a
            // new Start begin while this take is being finalized.
            writer = _writer;
            queue = _writeQueue;
            task = _writerTask;
            _writer = null;
            _writeQueue = null;
            _writerTask = null;
            _paused = false;
            duration = DateTime.Now - _recordingStartedAt;
            currentPath = _currentPath;
            writerPath = _writerPath;
            // The take is finished in the quality it was started with, even if UpdateConfig ran since.
            qualityPreset = RecordingQualityPresets.Get(_recordingQuality);
            _currentPath = null;
            _writerPath = null;
        }

        if (currentPath is not null && writerPath is not null)
        {
            try
            {
                // CompleteAdding must come before Wait, or the consuming loop in WriteQueuedAudio
                // never ends. The writer is disposed only after the task finishes, so the file is
                // closed after its last chunk.
                queue?.CompleteAdding();
                task?.Wait();
                writer?.Dispose();
                queue?.Dispose();

                if (!qualityPreset.UseOriginalCaptureFormat)
                {
                    // A take with no samples is reported only as a warning. The temp file is
                    // removed and no event is raised.
                    if (IsEmptyWaveFile(writerPath))
                    {
                        _logger.Warn($"Recording stopped with no captured audio: temp={writerPath} duration={duration:hh\\:mm\\:ss}");
                        TryDelete(writerPath);
                        return;
                    }

                    ConvertTempWav(writerPath, currentPath, qualityPreset);
                    TryDelete(writerPath);
                }

                // The size falls back to 0 if the final file is missing.
                var fileSize = File.Exists(currentPath) ? new FileInfo(currentPath).Length : 0L;
                _logger.Info($"Recording stopped: duration={duration:hh\\:mm\\:ss} size={fileSize} file={currentPath}");
                stopped = new RecordingStoppedEventArgs(currentPath, duration, fileSize);
            }
            catch (Exception ex)
            {
                writer?.Dispose();
                queue?.Dispose();
                _logger.Error("Unable to finalize recording.", ex);
                if (!qualityPreset.UseOriginalCaptureFormat && File.Exists(writerPath) && !IsEmptyWaveFile(writerPath))
                {
                    _logger.Warn($"Temporary WAV was kept for recovery: {writerPath}");
                    stopped = new RecordingStoppedEventArgs(writerPath, duration, new FileInfo(writerPath).Length);
                }
            }
        }

        if (stopped is not null)
        {
            // Raised after the lock is released, so handlers run without holding this manager's
            // lock.
            RecordingStopped?.Invoke(this, stopped);
        }
    }

    public void Dispose()
    {
        // Disposing finalizes any active take exactly as Stop would, including the event.
        Stop();
    }

    /// <summary>
    /// Runs until the queue is marked complete and empty, writing chunks in the order they were
    /// added, then flushes once.
    /// </summary>
    private static void WriteQueuedAudio(
        WaveFileWriter writer,
        BlockingCollection<WriteChunk> queue)
    {
        foreach (var chunk in queue.GetConsumingEnumerable())
        {
            writer.Write(chunk.Data, 0, chunk.Data.Length);
        }

        writer.Flush();
    }

    private static string BuildTempWavPath(string finalPath)
    {
        // The temp name reuses the final file's base name, so a leftover temp file can be matched
        // to its take.
        return BuildUniqueTempPath(Path.GetFileNameWithoutExtension(finalPath), "tmp.wav");
    }

    private static string BuildUniqueTempPath(
        string baseName,
        string extension = "tmp.wav")
    {
        // Every temp file goes in an AirClip folder under the user's temp path, created on demand.
        var tempRoot = Path.Combine(Path.GetTempPath(), "AirClip");
        Directory.CreateDirectory(tempRoot);
        // A leading dot is stripped so the name always has one separator. Example: ".mp3" gives
        // "name_<guid>.mp3", and "tmp.wav" gives "name_<guid>.tmp.wav".
        var normalizedExtension = extension.StartsWith(".", StringComparison.Ordinal)
            ? extension[1..]
            : extension;
        return Path.Combine(tempRoot, $"{baseName}_{Guid.NewGuid():N}.{normalizedExtension}");
    }

    private void ConvertTempWav(
        string wavPath,
        string finalPath,
        RecordingQualityPreset preset)
    {
        _logger.Info($"Converting recording: {finalPath} quality={preset.Quality}");
        // Encoding goes to a separate temp file first, so finalPath is touched only once a
        // non-empty result exists.
        var convertedPath = BuildUniqueTempPath(Path.GetFileNameWithoutExtension(finalPath), preset.Extension);

        using (var reader = new WaveFileReader(wavPath))
        {
            if (reader.Length <= 0)
            {
                throw new IOException($"Recording contained no audio samples: {wavPath}");
            }

            var sampleProvider = ConvertSampleProvider(reader.ToSampleProvider(), preset);
            // Every converted output is 16-bit PCM before encoding, whatever the captured bit
            // depth.
            var waveProvider = new SampleToWaveProvider16(sampleProvider);

            if (preset.Format.Equals("mp3", StringComparison.OrdinalIgnoreCase))
            {
                // A missing bitrate defaults to 128 kbps, and the value is clamped to 64–320.
                // Example: 32 becomes 64, giving 64000 bit/s.
                var bitrate = Math.Clamp(preset.Mp3BitrateKbps ?? 128, 64, 320) * 1000;
                MediaFoundationEncoder.EncodeToMp3(waveProvider, convertedPath, bitrate);
            }
            else
            {
                WaveFileWriter.CreateWaveFile(convertedPath, waveProvider);
            }

            var convertedInfo = new FileInfo(convertedPath);
            if (!convertedInfo.Exists || convertedInfo.Length == 0)
            {
                TryDelete(convertedPath);
                throw new IOException($"Converted recording was empty: {convertedPath}");
            }

            // Overwrite replaces any file already at finalPath with the converted take.
            File.Move(convertedPath, finalPath, overwrite: true);
            _logger.Info($"Converted recording finalized: {finalPath} size={new FileInfo(finalPath).Length}");
        }
    }

    /// <summary>
    /// Reports a missing file, a header with zero data length, or an unreadable file of zero bytes
    /// as empty. An unreadable file with bytes counts as not empty.
    /// </summary>
    private static bool IsEmptyWaveFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return true;
            }

            using var reader = new WaveFileReader(path);
            return reader.Length <= 0;
        }
        catch
        {
            return new FileInfo(path).Length == 0;
        }
    }

    private static ISampleProvider ConvertSampleProvider(
        ISampleProvider source,
        RecordingQualityPreset preset)
    {
        // The channel count is changed before resampling, so the resampler works on the target
        // channel count.
        ISampleProvider sampleProvider = source;

        if (preset.Channels is int targetChannels
            && targetChannels != sampleProvider.WaveFormat.Channels)
        {
            sampleProvider = new ChannelCountSampleProvider(sampleProvider, targetChannels);
        }

        if (preset.SampleRate is int targetSampleRate
            && targetSampleRate != sampleProvider.WaveFormat.SampleRate)
        {
            sampleProvider = new WdlResamplingSampleProvider(sampleProvider, targetSampleRate);
        }

        return sampleProvider;
    }

    private void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex)
        {
            _logger.Warn($"Unable to delete temporary file: {path} {ex.Message}");
        }
    }

    private sealed record WriteChunk(byte[] Data);

    /// <summary>
    /// Converts interleaved float audio from any channel count to mono or stereo at the same sample
    /// rate.
    /// </summary>
    private sealed class ChannelCountSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly int _sourceChannels;
        private readonly int _targetChannels;
        private float[] _sourceBuffer = [];

        public ChannelCountSampleProvider(ISampleProvider source, int targetChannels)
        {
            if (targetChannels is not 1 and not 2)
            {
                throw new ArgumentOutOfRangeException(nameof(targetChannels), "Target channel count must be mono or stereo.");
            }

            _source = source;
            _sourceChannels = source.WaveFormat.Channels;
            _targetChannels = targetChannels;
            // The output stays 32-bit float at the source sample rate, and only the channel count
            // changes.
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, targetChannels);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // count is in output samples. Example: a count of 1024 for a stereo target is 512
            // frames, and with a 6-channel source that means reading 3072 source samples.
            var outputFrames = count / _targetChannels;
            if (outputFrames <= 0)
            {
                return 0;
            }

            var requiredSourceSamples = outputFrames * _sourceChannels;
            if (_sourceBuffer.Length < requiredSourceSamples)
            {
                // The scratch buffer only grows, and later reads reuse it.
                _sourceBuffer = new float[requiredSourceSamples];
            }

            var samplesRead = _source.Read(_sourceBuffer, 0, requiredSourceSamples);
            // A partial frame at the end of a read is dropped.
            var framesRead = samplesRead / _sourceChannels;

            for (var frame = 0; frame < framesRead; frame++)
            {
                var sourceOffset = frame * _sourceChannels;
                var targetOffset = offset + frame * _targetChannels;

                if (_targetChannels == 1)
                {
                    float sum = 0;
                    for (var channel = 0; channel < _sourceChannels; channel++)
                    {
                        sum += _sourceBuffer[sourceOffset + channel];
                    }

                    // Mono is the mean of all channels. Example: 0.2 and 0.4 give 0.3.
                    buffer[targetOffset] = sum / _sourceChannels;
                }
                else
                {
                    var left = _sourceBuffer[sourceOffset];
                    // Stereo keeps the first two channels and drops any others. A mono source is
                    // copied to both sides.
                    var right = _sourceChannels > 1 ? _sourceBuffer[sourceOffset + 1] : left;
                    buffer[targetOffset] = left;
                    buffer[targetOffset + 1] = right;
                }
            }

            // Returns output samples, so a short source read gives a proportionally short result,
            // and 0 signals the end.
            return framesRead * _targetChannels;
        }
    }
}
