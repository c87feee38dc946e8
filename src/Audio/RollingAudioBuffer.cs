/*
 * Keeps a sliding window of recently captured audio so earlier sound can be replayed into a new
 * recording. Each added block is copied and stamped with Stopwatch times: its end is the arrival
 * time, and its start is worked back from its byte count. The oldest whole chunks are dropped once
 * the total exceeds a byte budget derived from the window length and format. Snapshots return the
 * chunks that end at or after a timestamp, with the first one trimmed at a frame boundary. Nothing
 * is kept until Configure or Update supplies a format.
 */
using System.Diagnostics;
using NAudio.Wave;

namespace AirClip.Audio;

internal sealed class RollingAudioBuffer
{
    private readonly object _syncRoot = new();
    private readonly Queue<AudioChunk> _chunks = new();
    /// <summary>
    /// Byte budget for the whole window. While no format is set it is 0, and Add then drops
    /// everything.
    /// </summary>
    private int _maxBytes;
    private int _totalBytes;
    private WaveFormat? _waveFormat;

    public RollingAudioBuffer(int windowMilliseconds)
    {
        // The window is at least 1 ms, so a zero or negative setting never yields a zero budget
        // from a known format.
        WindowMilliseconds = Math.Max(1, windowMilliseconds);
    }

    public int WindowMilliseconds { get; private set; }

    public void Configure(WaveFormat waveFormat)
    {
        lock (_syncRoot)
        {
            _waveFormat = waveFormat;
            _maxBytes = CalculateMaxBytes(waveFormat, WindowMilliseconds);
            TrimToLimit();
        }
    }

    public void Update(int windowMilliseconds, WaveFormat? waveFormat)
    {
        lock (_syncRoot)
        {
            _waveFormat = waveFormat;
            WindowMilliseconds = Math.Max(1, windowMilliseconds);
            // A null format sets the budget to 0, so the trim below discards every stored chunk
            // and later Adds are ignored.
            _maxBytes = waveFormat is null ? 0 : CalculateMaxBytes(waveFormat, WindowMilliseconds);
            TrimToLimit();
        }
    }

    public void Add(byte[] buffer, int offset, int count)
    {
        // This early check is made before the lock, and it also skips empty blocks.
        if (_maxBytes <= 0 || count <= 0)
        {
            return;
        }

        var copy = new byte[count];
        Buffer.BlockCopy(buffer, offset, copy, 0, count);
        // The timestamp is taken when the block arrives and is used as the chunk's end time.
        var endTimestamp = Stopwatch.GetTimestamp();

        lock (_syncRoot)
        {
            var startTimestamp = CalculateStartTimestamp(endTimestamp, count);
            _chunks.Enqueue(new AudioChunk(copy, startTimestamp, endTimestamp));
            _totalBytes += copy.Length;
            TrimToLimit();
        }
    }

    public IReadOnlyList<byte[]> SnapshotLast(int milliseconds)
    {
        var window = Math.Max(1, milliseconds);
        // Converts the window to Stopwatch ticks back from now. Example: 2000 ms means now minus 2
        // × Frequency.
        var timestamp = Stopwatch.GetTimestamp()
            - (long)Math.Round(window / 1000d * Stopwatch.Frequency);

        return SnapshotSince(timestamp);
    }

    public IReadOnlyList<byte[]> SnapshotSince(long timestamp)
    {
        AudioChunk[] chunks;
        WaveFormat? waveFormat;

        lock (_syncRoot)
        {
            // Only the chunk list and format are read under the lock. Slicing happens after it is
            // released, which works because chunk arrays are never changed once queued.
            chunks = _chunks
                .Where(chunk => chunk.EndTimestamp >= timestamp)
                .ToArray();

            waveFormat = _waveFormat;
        }

        // Chunks that start after the timestamp are returned as the same arrays the queue holds.
        // Only a chunk that straddles the timestamp is copied.
        return chunks
            .Select(chunk => BytesFromTimestamp(chunk, timestamp, waveFormat))
            .Where(chunk => chunk.Length > 0)
            .ToArray();
    }

    public void Clear()
    {
        lock (_syncRoot)
        {
            _chunks.Clear();
            _totalBytes = 0;
        }
    }

    private static int CalculateMaxBytes(WaveFormat waveFormat, int windowMilliseconds)
    {
        // Example: 48 kHz stereo float is 384000 bytes per second, so a 5000 ms window budgets
        // 1,920,000 bytes. A long is used so the product cannot overflow int, and the result is
        // clamped to 1..int.MaxValue.
        var maxBytes = waveFormat.AverageBytesPerSecond * (long)Math.Max(1, windowMilliseconds) / 1000L;
        return maxBytes > int.MaxValue ? int.MaxValue : (int)Math.Max(1L, maxBytes);
    }

    private void TrimToLimit()
    {
        // Only whole chunks are removed, so the total can drop below the budget. A single chunk
        // larger than the budget is removed entirely.
        while (_totalBytes > _maxBytes && _chunks.Count > 0)
        {
            _totalBytes -= _chunks.Dequeue().Data.Length;
        }
    }

    private long CalculateStartTimestamp(long endTimestamp, int byteCount)
    {
        if (_waveFormat is null || _waveFormat.AverageBytesPerSecond <= 0)
        {
            return endTimestamp;
        }

        // Example: 3840 bytes at 384000 bytes per second is 0.01 s, so the start is 0.01 ×
        // Frequency ticks before the end, floored at 0.
        var seconds = byteCount / (double)_waveFormat.AverageBytesPerSecond;
        var ticks = (long)Math.Round(seconds * Stopwatch.Frequency);
        return Math.Max(0, endTimestamp - ticks);
    }

    private static byte[] BytesFromTimestamp(
        AudioChunk chunk,
        long timestamp,
        WaveFormat? waveFormat)
    {
        // The whole chunk is kept when the cut point is at or before its start, or when it has no
        // time span to interpolate.
        if (timestamp <= chunk.StartTimestamp || chunk.StartTimestamp >= chunk.EndTimestamp)
        {
            return chunk.Data;
        }

        var offsetRatio = (timestamp - chunk.StartTimestamp)
            / (double)(chunk.EndTimestamp - chunk.StartTimestamp);
        // The cut is placed by linear interpolation over the chunk's time span. Example: a
        // 1000-byte chunk cut a quarter of the way in gives offset 250.
        var offset = (int)Math.Floor(chunk.Data.Length * Math.Clamp(offsetRatio, 0, 1));
        var alignment = Math.Max(1, waveFormat?.BlockAlign ?? 1);
        // Rounding down to BlockAlign keeps frames whole. Example: offset 250 with 8-byte frames
        // becomes 248.
        offset -= offset % alignment;
        offset = Math.Clamp(offset, 0, chunk.Data.Length);

        return CopyBytes(chunk.Data, offset);
    }

    private static byte[] CopyBytes(byte[] source, int offset)
    {
        var length = source.Length - offset;
        if (length <= 0)
        {
            return [];
        }

        var copy = new byte[length];
        Buffer.BlockCopy(source, offset, copy, 0, length);
        return copy;
    }

    /// <summary>
    /// Data is the copied audio. The timestamps are raw Stopwatch ticks, with the start estimated
    /// from the byte count.
    /// </summary>
    private sealed record AudioChunk(byte[] Data, long StartTimestamp, long EndTimestamp);
}
