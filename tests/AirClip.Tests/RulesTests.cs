/*
 * Covers helpers below the audio path: output file naming, log pruning, the rolling audio buffer
 * and the RMS level meter. Each test drives one helper directly with hand-built input and uses a
 * temporary folder only where files are involved.
 */
using AirClip.Audio;
using AirClip.Config;
using AirClip.Logging;
using AirClip.Utils;
using NAudio.Wave;

namespace AirClip.Tests;

public class RulesTests
{
    [Fact]
    public void FileNameTakesPresetExtensionAndUniqueSuffix()
    {
        using var folder = new TestFolder();
        var recording = IniConfigLoader.LoadOrCreate(folder.ConfigPath).Recording with
        {
            OutputFolder = folder.Path,
            FileNamePattern = "{Prefix}-fixed.mp3",
            RecordingQuality = RecordingQuality.CdQualityWav
        };

        // The preset's .wav replaces the .mp3 written in the pattern, and {Prefix} takes the
        // default value "AirClip".
        var first = FileNameBuilder.BuildUniquePath(recording);
        File.WriteAllText(first, "");

        Assert.Equal(Path.Combine(folder.Path, "AirClip-fixed.wav"), first);
        // Because the first name is taken, a three-digit counter is added before the extension.
        Assert.Equal(Path.Combine(folder.Path, "AirClip-fixed_001.wav"), FileNameBuilder.BuildUniquePath(recording));
    }

    [Fact]
    public void PrunerDropsOldLinesWithTheirContinuations()
    {
        using var folder = new TestFolder();
        var old = DateTime.Now.AddDays(-11).ToString("yyyy-MM-dd HH:mm:ss");
        var recent = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss");
        var path = folder.Write("old.log", $"header\n{old} ERROR old\n   at trace\n{recent} INFO new\n   at kept\n");

        // Lines older than 10 days are removed together with the indented lines beneath them; the
        // header has no timestamp, so it stays.
        LogPruner.Prune(path, 10);

        Assert.Equal(["header", $"{recent} INFO new", "   at kept"], File.ReadAllLines(path));
    }

    [Fact]
    public void RollingBufferKeepsItsWindowAndCutsSnapshotsOnFrames()
    {
        // 8,000 bytes a second of 16-bit mono: a 1,000 ms window holds 8,000 bytes.
        var buffer = new RollingAudioBuffer(1000);
        // 4000 Hz at 16 bits mono is 8000 bytes a second, so each 4000-byte chunk holds 500 ms.
        buffer.Configure(new WaveFormat(4000, 16, 1));
        foreach (var value in new byte[] { 1, 2, 3 })
        {
            buffer.Add(Enumerable.Repeat(value, 4000).ToArray(), 0, 4000);
        }

        // Three 500 ms chunks overrun the 1000 ms window, so the first chunk (filled with 1) is
        // dropped and chunks 2 and 3 remain.
        Assert.Equal(new byte[] { 2, 3 }, buffer.SnapshotSince(0).Select(chunk => chunk[0]));
        buffer.Clear();
        // A chunk counts as ending when it arrives, so the last 250 ms of a 1 s chunk is its tail.
        buffer.Add(new byte[8000], 0, 8000);
        var last = buffer.SnapshotLast(250).Sum(chunk => chunk.Length);
        // 250 ms at 8000 bytes a second is about 2000 bytes; the even length shows the cut falls
        // on whole 2-byte frames.
        Assert.InRange(last, 1500, 2500);
        Assert.Equal(0, last % 2);

        buffer.Update(1000, null);
        buffer.Add(new byte[100], 0, 100);
        Assert.Empty(buffer.SnapshotSince(0));
    }

    [Fact]
    public void LevelMeterReadsEachSampleFormat()
    {
        // Full-scale -1.0f reads 0 dB, and 16384 out of 32768 is half scale: 20·log10(0.5) ≈ -6.02
        // dB.
        Assert.Equal(0, AudioLevelMeter.CalculateRmsDb(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), BitConverter.GetBytes(-1f), 0, 4), 3);
        Assert.Equal(-6.02, AudioLevelMeter.CalculateRmsDb(new WaveFormat(44100, 16, 1), BitConverter.GetBytes((short)16384), 0, 2), 2);
        // Little-endian 00 00 80 is the most negative 24-bit sample, and int.MinValue is the most
        // negative 32-bit one, so both read 0 dB.
        Assert.Equal(0, AudioLevelMeter.CalculateRmsDb(new WaveFormat(44100, 24, 1), [0x00, 0x00, 0x80], 0, 3), 3);
        Assert.Equal(0, AudioLevelMeter.CalculateRmsDb(new WaveFormat(44100, 32, 1), BitConverter.GetBytes(int.MinValue), 0, 4), 3);
        // An 8-bit buffer gives negative infinity here, and so does 16-bit silence.
        Assert.Equal(double.NegativeInfinity, AudioLevelMeter.CalculateRmsDb(new WaveFormat(44100, 8, 1), [200], 0, 1));
        Assert.Equal(double.NegativeInfinity, AudioLevelMeter.CalculateRmsDb(new WaveFormat(44100, 16, 1), new byte[4], 0, 4));
    }
}
