/*
 * Runs AudioEngine end to end over the endpoint stub: each test writes an ini, starts the engine,
 * queues sine-tone WAVs on Speakers or Microphone through Play, switches modes and then judges the
 * finished clips. RecordingStopped appends every clip path to _clips, which the assertions index
 * in finish order. Play returns only once the capture stub has consumed the file, so tone lengths
 * stand for elapsed time. Measure turns a clip into seconds of loudness by counting 10 ms blocks
 * that peak above 0.1.
 */
using System.Diagnostics;
using AirClip.Audio;
using AirClip.Config;
using AirClip.Licensing;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using static AirClip.Config.IniConfigLoader;

namespace AirClip.Tests;

/// <summary>
/// The engine as AirClipAppContext builds it, over endpoint folders of the NAudio.Wasapi stand-in:
/// a WAV queued in an endpoint folder is what that endpoint plays, in real time.
/// </summary>
[Collection("AudioDevices")]
public sealed class AudioEngineTests : IDisposable
{
    private readonly TestFolder _folder = new();
    private readonly List<string> _clips = [];
    /// <summary>
    /// Kept so Dispose can stop the engine even when an assertion fails part-way.
    /// </summary>
    private AudioEngine? _engine;

    public AudioEngineTests()
    {
        foreach (var endpoint in new[] { "render/Speakers", "capture/Microphone", "capture/CABLE Output" })
            Directory.CreateDirectory(Path.Combine(Devices, endpoint));
        // Marks Microphone as the default capture endpoint; without the file, "CABLE Output" would
        // be picked because it sorts first.
        File.WriteAllText(Path.Combine(Microphone, "default"), "");
        Environment.SetEnvironmentVariable("AIRCLIP_AUDIO_DEVICES", Devices);
    }

    private string Devices => Path.Combine(_folder.Path, "devices");

    private string Speakers => Path.Combine(Devices, "render", "Speakers");

    private string Microphone => Path.Combine(Devices, "capture", "Microphone");

    [Fact]
    public void ManualRecordingHoldsPreRollAndIsConvertedToItsQuality()
    {
        // The free edition saves the MP3 preset as CD-quality WAV.
        var engine = Start(true, ("AudioOutput", "RecordingQuality", "StandardMusicMp3"));
        Play(Speakers, (0.5, 0.5f));
        Thread.Sleep(100);
        engine.ToggleRecording();
        // The system-sounds session is muted for as long as a clip records and back at 1 once it
        // stops.
        Assert.Equal(0f, SystemSoundsVolume());
        Thread.Sleep(300);
        engine.ToggleRecording();

        Assert.Equal(1f, SystemSoundsVolume());
        var (format, loud) = Measure(_clips[0]);
        // With the licence filter on, the MP3 preset must come out as 44.1 kHz stereo 16-bit PCM.
        Assert.Equal((WaveFormatEncoding.Pcm, 44100, 2, 16), (format.Encoding, format.SampleRate, format.Channels, format.BitsPerSample));
        // The tone ended about 160 ms before ToggleRecording, so every loud block comes from the
        // pre-roll; 0.35 to 0.6 s means most of the 0.5 s tone was kept.
        Assert.InRange(loud, 0.35, 0.6);

        // MP3 presets are Pro: the engine is handed the config as loaded, without the licence filter.
        UpdateValues(_folder.ConfigPath, [new IniValue("AudioOutput", "RecordingQuality", "SpeechPodcastMp3")]);
        // The unfiltered config goes straight to ApplyConfig, so SpeechPodcastMp3 really encodes
        // MP3, through the encoder stub's lame.
        engine.ApplyConfig(LoadOrCreate(_folder.ConfigPath));
        engine.ToggleRecording();
        Play(Speakers, (0.3, 0.5f));
        engine.ToggleRecording();
        using var mp3 = File.OpenRead(_clips[1]);
        var frame = Mp3Frame.LoadFromStream(mp3);
        // Reads the first MP3 frame header: 32 kHz, 96 kbit/s and mono, which the encoder stub
        // only asks lame for when it is handed one-channel audio.
        Assert.Equal((32000, 96000, ChannelMode.Mono), (frame.SampleRate, frame.BitRate, frame.ChannelMode));
    }

    [Fact]
    public void ClipIsFinishedInTheQualityItStartedWith()
    {
        var recording = LoadOrCreate(_folder.ConfigPath).Recording with { OutputFolder = _folder.Path, RecordingQuality = RecordingQuality.OriginalWav };
        var manager = new RecordingManager(recording, _folder.Logger);
        manager.RecordingStopped += (_, e) => _clips.Add(e.FilePath);
        // 3840 bytes are 960 floats, 480 stereo frames, i.e. 10 ms at 48 kHz.
        manager.Start(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), [new byte[3840]]);
        manager.UpdateConfig(recording with { RecordingQuality = RecordingQuality.CdQualityWav });
        manager.Stop();

        // The quality changed mid-clip, yet the clip keeps 48 kHz, so it was finished as the
        // OriginalWav it started with.
        Assert.Equal(48000, Measure(_clips.Single()).Format.SampleRate);
    }

    [Fact]
    public void PausedAudioIsLeftOut()
    {
        // Zero resume pre-roll keeps audio from before the resume out of the clip.
        var engine = Start(true, ("Recording", "CueResumePreRollMilliseconds", "0"));
        engine.ToggleRecording();
        Play(Speakers, (0.4, 0.5f));
        engine.TogglePauseRecording();
        Assert.Equal(AirClipStatus.Paused, engine.Status);
        // This 1 s tone plays while paused and must be missing from the clip.
        Play(Speakers, (1, 0.5f));
        engine.TogglePauseRecording();
        Play(Speakers, (0.4, 0.5f));
        engine.ToggleRecording();

        var (format, loud) = Measure(_clips.Single());
        Assert.Equal((WaveFormatEncoding.IeeeFloat, 48000), (format.Encoding, format.SampleRate));
        // Only the 0.4 s before the pause and the 0.4 s after it should be loud, about 0.8 s, far
        // short of the 1.8 s that would include the paused tone.
        Assert.InRange(loud, 0.7, 1);
    }

    [Fact]
    public void SnapBackCueOneShotAndAutoRecordTheirClips()
    {
        // Pro modes are called on the engine directly: the licence check sits in the tray, not here.
        var engine = Start(true, ("Recording", "SnapBackSeconds", "2"), ("AutoMode", "SilenceDurationSeconds", "1"), ("AutoMode", "MinClipSeconds", "1"));
        Play(Speakers, (0.4, 0.5f));
        // The clip starts with the buffered past audio, which holds the 0.4 s tone just played.
        engine.ToggleSnapBackRecording();
        Assert.Equal(AirClipStatus.SnapBackRecording, engine.Status);
        Thread.Sleep(200);
        engine.ToggleSnapBackRecording();

        engine.ToggleCueRecording();
        Assert.Equal(AirClipStatus.CuePaused, engine.Status);
        // The cue is still waiting; with the default resume pre-roll, the loudness check at the
        // end expects this 0.3 s tone to be in the cue clip.
        Play(Speakers, (0.3, 0.5f));
        engine.TogglePauseRecording();
        Thread.Sleep(100);
        engine.ToggleCueRecording();

        // One-shot records the next sound as a single clip, then disarms itself.
        engine.SetOneShotMode(true);
        Play(Speakers, (0.4, 0.5f));
        WaitFor(() => _clips.Count == 3);
        Assert.False(engine.OneShotArmed);

        engine.SetAutoMode(true);
        // The 2.2 s silence is longer than SilenceDurationSeconds, so the two tones become two
        // clips, 5 in all, and auto mode goes back to waiting.
        Play(Speakers, (0.4, 0.5f), (2.2, 0f), (0.4, 0.5f));
        WaitFor(() => _clips.Count == 5);
        Assert.Equal(AirClipStatus.AutoArmed, engine.Status);
        engine.SetAutoMode(false);

        Assert.All(_clips.Select(clip => Measure(clip).Loud), loud => Assert.InRange(loud, 0.25, 0.5));
    }

    [Fact]
    public void MicrophoneIsMixedAtItsGainAndSilentWhenMuted()
    {
        // The free edition turns the mic off, so this calls into the engine with the config as
        // loaded, before the licence filter.
        var engine = Start(false, ("Microphone", "IncludeMicrophone", "1"), ("Microphone", "MicrophoneGainDb", "-6"), ("AudioOutput", "RecordingQuality", "OriginalWav"));
        Assert.True(engine.MicrophoneActive);
        engine.ToggleRecording();
        Play(Speakers, (0.4, 0.4f));
        Play(Microphone, (0.4, 0.4f));
        engine.SetMicrophoneMuted(true);
        Play(Microphone, (0.4, 0.4f));
        engine.ToggleRecording();

        var peaks = Blocks(_clips.Single()).Select(block => block.Max(Math.Abs)).ToList();
        // Play waits for each file, so the tones never overlap and the loudest blocks are the 0.4
        // speaker tone on its own.
        Assert.Equal(0.4f, peaks.Max(), 2);
        // The 0.4 s mic tone is about 40 blocks at the halved level near 0.2.
        Assert.InRange(peaks.Count(peak => peak is > 0.19f and < 0.21f), 30, 45);
        // About 40 speaker blocks plus 40 mic blocks make 80 audible ones; the tone played while
        // muted must add none.
        Assert.InRange(peaks.Count(peak => peak > 0.01f), 70, 90);
    }

    [Fact]
    public void LostDeviceStopsTheClipAndCaptureComesBack()
    {
        var engine = Start(true);
        engine.ToggleRecording();
        Play(Speakers, (0.3, 0.5f));
        // Deleting the folder makes the capture stub fail with the device-invalidated error on its
        // next pass.
        Directory.Delete(Speakers, true);
        WaitFor(() => engine.Status == AirClipStatus.Error && _clips.Count == 1);
        // The clip is saved with the roughly 0.3 s heard before the loss.
        Assert.InRange(Measure(_clips[0]).Loud, 0.25, 0.35);
        WaitFor(() => File.ReadAllText(Path.Combine(_folder.Path, "AirClip.log")).Contains("Retrying in 3s"));
        // Once the engine is retrying, recreating the folder must let it go back to Monitoring.
        Directory.CreateDirectory(Speakers);
        WaitFor(() => engine.Status == AirClipStatus.Monitoring);
    }

    public void Dispose()
    {
        _engine?.Dispose();
        _folder.Dispose();
    }

    /// <summary>Loads the ini as the program does, with test values, and starts the engine on it.</summary>
    private AudioEngine Start(bool licenceFilter, params (string Section, string Key, string Value)[] values)
    {
        LoadOrCreate(_folder.ConfigPath);
        // Every test starts from these defaults; its own values are appended after them, and the
        // tests rely on a later value for the same key winning, as StandardMusicMp3 does over
        // OriginalWav.
        UpdateValues(_folder.ConfigPath, new[] { ("AudioOutput", "OutputFolder", Path.Combine(_folder.Path, "out")), ("AudioOutput", "RecordingQuality", "OriginalWav"), ("App", "ShowNotifications", "0") }
            .Concat(values).Select(v => new IniValue(v.Item1, v.Item2, v.Item3)));
        var config = LoadOrCreate(_folder.ConfigPath);
        if (licenceFilter)
            config = LicensedConfig.Apply(config, new FeatureAvailability(_folder.FreeLicense()));
        _engine = new AudioEngine(config, _folder.Logger);
        // The lock guards _clips against the thread that raises RecordingStopped.
        _engine.RecordingStopped += (_, e) => { lock (_clips) _clips.Add(e.FilePath); };
        _engine.Start();
        return _engine;
    }

    /// <summary>Queues 44.1 kHz mono 440 Hz parts (seconds, amplitude) on an endpoint and waits
    /// until it has played them.</summary>
    private static void Play(string endpoint, params (double Seconds, float Amplitude)[] parts)
    {
        var path = Path.Combine(endpoint, Guid.NewGuid().ToString("N") + ".wav");
        using (var writer = new WaveFileWriter(path, new WaveFormat(44100, 16, 1)))
        {
            var i = 0;
            foreach (var (seconds, amplitude) in parts)
                for (var end = i + (int)(seconds * 44100); i < end; i++)
                    writer.WriteSample(amplitude * (float)Math.Sin(2 * Math.PI * 440 * i / 44100));
        }
        // Back-dating by a second lets the capture stub open the file at once instead of waiting
        // out its 200 ms guard against half-written files.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(-1));
        // The capture stub deletes a file once it has read it to the end, so its disappearance
        // means it has been played in full.
        WaitFor(() => !File.Exists(path));
        Thread.Sleep(60);
    }

    private static void WaitFor(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            // Fails the test if the condition is still false after 15 s.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), "timed out");
            Thread.Sleep(20);
        }
    }

    private static float SystemSoundsVolume() =>
        new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).AudioSessionManager.Sessions[0].SimpleAudioVolume.Volume;

    /// <summary>The clip's samples in 10 ms blocks.</summary>
    private static List<float[]> Blocks(string path)
    {
        using var reader = new WaveFileReader(path);
        var samples = reader.ToSampleProvider();
        var blocks = new List<float[]>();
        // One block is 10 ms of interleaved samples, e.g. 960 at 48 kHz stereo; a trailing partial
        // block is dropped.
        var block = new float[samples.WaveFormat.SampleRate / 100 * samples.WaveFormat.Channels];
        while (samples.Read(block, 0, block.Length) == block.Length)
            blocks.Add((float[])block.Clone());
        return blocks;
    }

    /// <summary>The clip's format and how many seconds of it are loud.</summary>
    private static (WaveFormat Format, double Loud) Measure(string path)
    {
        using var reader = new WaveFileReader(path);
        // Loud seconds are loud blocks over 100, e.g. 80 blocks peaking above 0.1 give 0.8.
        return (reader.WaveFormat, Blocks(path).Count(block => block.Max(Math.Abs) > 0.1f) / 100.0);
    }
}
