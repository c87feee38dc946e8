/*
 * Exercises the ini configuration loader, the hotkey and automation-command parsers, and the
 * licence filter applied to loaded settings. Each config test makes a throwaway folder, writes ini
 * text into it and reads it back through IniConfigLoader.LoadOrCreate, which writes a default file
 * when none exists. The update test compares the file line by line, so layout, blank lines and
 * comments are all part of what is checked. LicensedConfig.Apply is given a config that has
 * already been loaded, so its downgrades are tested apart from parsing.
 */
using AirClip.Automation;
using AirClip.Config;
using AirClip.Licensing;

namespace AirClip.Tests;

public class ConfigTests
{
    [Fact]
    public void MissingIniIsWrittenWithDefaultsThenRead()
    {
        using var folder = new TestFolder();
        var config = IniConfigLoader.LoadOrCreate(folder.ConfigPath);

        // The file has to exist after the call, so loading a missing path also creates it.
        Assert.Contains("[Hotkeys]", File.ReadAllText(folder.ConfigPath));
        Assert.Equal(CaptureMode.Loopback, config.Audio.CaptureMode);
        Assert.Equal(RecordingQuality.StandardMusicMp3, config.Recording.RecordingQuality);
        Assert.Equal("Ctrl+Shift+R", config.Hotkeys.ToggleRecord);
        Assert.Equal(30, config.Recording.SnapBackSeconds);
        Assert.Equal(new MiniDeckConfig(-1, -1, false), config.MiniDeck);
        // Reading the freshly written defaults must give an equal record, so everything the writer
        // emits has to parse back to the same values.
        Assert.Equal(config, IniConfigLoader.LoadOrCreate(folder.ConfigPath));
    }

    [Fact]
    public void SectionsCommentsAndClampsAreRead()
    {
        using var folder = new TestFolder();
        // [AudioInput] comes after [Audio] and both set LoopbackDevice; [Mic] and [AudioOutput]
        // feed the Microphone and Recording settings, and out-of-range numbers are placed in [Mic]
        // and [Recording].
        folder.Write("AirClip.ini", """
            [Audio]
            LoopbackDevice=Old speakers
            MonitorVolume=40
            [AudioInput]
            LoopbackDevice=New speakers
            EnableMonitor=0 ; monitor off
            [Mic]
            MicrophoneGainDb=40
            Muted=yes # muted
            [AudioOutput]
            Prefix=Take;1
            [Recording]
            SnapBackSeconds=0
            CueResumePreRollMilliseconds=9000
            """);

        var config = IniConfigLoader.LoadOrCreate(folder.ConfigPath);

        // When a key is set twice, the later section wins, while MonitorVolume, which is set only
        // under [Audio], still comes through.
        Assert.Equal("New speakers", config.Audio.LoopbackDevice);
        Assert.Equal(40, config.Audio.MonitorVolume);
        Assert.False(config.Audio.EnableMonitor);
        Assert.True(config.Microphone.Muted);
        // A gain of 40 dB is clamped down to 24, just as 0 snap-back seconds is raised to 1 and a
        // 9000 ms pre-roll is cut to 5000.
        Assert.Equal(24, config.Microphone.MicrophoneGainDb);
        // A ';' that touches the value stays part of it, whereas ' ; ' and ' # ' after a value
        // start a comment.
        Assert.Equal("Take;1", config.Recording.Prefix);
        Assert.Equal(1, config.Recording.SnapBackSeconds);
        Assert.Equal(5000, config.Recording.CueResumePreRollMilliseconds);
    }

    [Fact]
    public void DecimalsReadTheSameInEveryCulture()
    {
        using var folder = new TestFolder();
        folder.Write("AirClip.ini", "[Microphone]\nMicrophoneGainDb=1.5\n[AutoMode]\nStartThresholdDb=-40.5");
        // Under de-DE, "1.5" would read as fifteen if the current culture were used, so this test
        // passes only if the loader parses with culture-independent rules.
        using var german = new GermanCulture();

        var config = IniConfigLoader.LoadOrCreate(folder.ConfigPath);

        Assert.Equal(1.5, config.Microphone.MicrophoneGainDb);
        Assert.Equal(-40.5, config.AutoMode.StartThresholdDb);
    }

    /// <summary>
    /// An explicit RecordingQuality preset wins over Format, as the CD-quality WAV row shows with
    /// Format=wav also present. Otherwise wav gives OriginalWav and the MP3 bitrate picks the
    /// preset: 80 kbps gives speech and 160 kbps gives high quality. The preset is read from its
    /// display text.
    /// </summary>
    [Theory]
    [InlineData("[Recording]\nFormat=wav", "OriginalWav")]
    [InlineData("[Recording]\nMp3BitrateKbps=80", "SpeechPodcastMp3")]
    [InlineData("[Recording]\nMp3BitrateKbps=160", "HighQualityMusicMp3")]
    [InlineData("[Recording]\nFormat=wav\n[AudioOutput]\nRecordingQuality=CD-quality WAV", "CdQualityWav")]
    public void RecordingQualityComesFromPresetElseFormatAndBitrate(string ini, string expected)
    {
        using var folder = new TestFolder();
        folder.Write("AirClip.ini", ini);
        Assert.Equal(expected, IniConfigLoader.LoadOrCreate(folder.ConfigPath).Recording.RecordingQuality.ToString());
    }

    [Fact]
    public void UpdatesReplaceInsertAndAppendKeepingOtherLines()
    {
        using var folder = new TestFolder();
        var path = folder.Write("AirClip.ini", "; kept\n[Recording]\nSnapBackSeconds=30 ; old\n\n[App]\nLogFile=AirClip.log\n");

        // The lowercase section name still finds [Recording], and the replaced line loses its
        // trailing comment.
        IniConfigLoader.UpdateValue(path, "recording", "SnapBackSeconds", "10");
        // PreRollMilliseconds is new to an existing section, so it goes at the end of that
        // section, after its blank line and before [App]. MiniDeck has no section yet, so a new
        // one is appended after a blank separator line.
        IniConfigLoader.UpdateValues(path, [new("Recording", "PreRollMilliseconds", "250"), new("MiniDeck", "Left", "5")]);

        Assert.Equal(
            ["; kept", "[Recording]", "SnapBackSeconds=10", "", "PreRollMilliseconds=250", "[App]", "LogFile=AirClip.log", "", "[MiniDeck]", "Left=5"],
            File.ReadAllLines(path));
    }

    [Fact]
    public void HotkeyTextParsesToModifiersAndKey()
    {
        // Spaces around the tokens and letter case are both ignored.
        Assert.True(HotkeyParser.TryParse(" ctrl + Shift +r ", out var hotkey));
        Assert.Equal(new ParsedHotkey(HotkeyModifiers.Ctrl | HotkeyModifiers.Shift, Keys.R), hotkey);
        // An unknown token among the modifiers is skipped and the parse still succeeds.
        Assert.True(HotkeyParser.TryParse("Win+Alt+Bogus+F9", out hotkey));
        Assert.Equal(new ParsedHotkey(HotkeyModifiers.Win | HotkeyModifiers.Alt, Keys.F9), hotkey);
        // A digit key maps to its D-prefixed Keys member.
        Assert.True(HotkeyParser.TryParse("Ctrl+1", out hotkey));
        Assert.Equal(new ParsedHotkey(HotkeyModifiers.Ctrl, Keys.D1), hotkey);
        // Modifiers with no key, or blank text, give false.
        Assert.False(HotkeyParser.TryParse("Ctrl+Shift", out _));
        Assert.False(HotkeyParser.TryParse(" ", out _));
    }

    [Fact]
    public void CommandLineAndPipeTextParse()
    {
        // Unknown arguments are passed over, a '/' prefix and any letter case are accepted, and
        // the first recognised command wins over the later --stop.
        Assert.Equal(AutomationCommand.OneShot, AutomationCommandParser.Parse(["--verbose", "/ONE-SHOT", "--stop"]));
        // "cancel" is accepted as another name for Stop.
        Assert.Equal(AutomationCommand.Stop, AutomationCommandParser.Parse(["cancel"]));
        Assert.Equal(AutomationCommand.None, AutomationCommandParser.Parse([]));
        foreach (var command in Enum.GetValues(typeof(AutomationCommand)).Cast<AutomationCommand>())
        {
            // Every enum value must survive the trip to pipe text and back.
            Assert.Equal(command, AutomationCommandParser.FromPipeText(AutomationCommandParser.ToPipeText(command)));
        }
    }

    [Fact]
    public void FreeEditionDowngradesProSettings()
    {
        using var folder = new TestFolder();
        folder.Write("AirClip.ini", "[AudioInput]\nCaptureMode=VBCable\n[Microphone]\nIncludeMicrophone=1\n[AudioOutput]\nRecordingQuality=VoiceSmallestMp3");
        var loaded = IniConfigLoader.LoadOrCreate(folder.ConfigPath);

        // FreeLicense, over a folder with no licence file, gives the free edition.
        var applied = LicensedConfig.Apply(loaded, new FeatureAvailability(folder.FreeLicense()));

        // The free edition turns VB-Cable capture back into loopback, leaves monitoring off and
        // drops the microphone.
        Assert.Equal(CaptureMode.Loopback, applied.Audio.CaptureMode);
        Assert.False(applied.Audio.EnableMonitor);
        Assert.False(applied.Microphone.IncludeMicrophone);
        // An MP3 preset becomes CD-quality WAV, but OriginalWav, checked below, passes through
        // unchanged.
        Assert.Equal(RecordingQuality.CdQualityWav, applied.Recording.RecordingQuality);
        var originalWav = loaded with { Recording = loaded.Recording with { RecordingQuality = RecordingQuality.OriginalWav } };
        Assert.Equal(RecordingQuality.OriginalWav, LicensedConfig.Apply(originalWav, new FeatureAvailability(folder.FreeLicense())).Recording.RecordingQuality);
    }
}
