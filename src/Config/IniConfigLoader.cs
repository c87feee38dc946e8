/*
 * Reads an INI-style settings file into an AppConfig, writes a default file first when none
 * exists, and updates single keys in place. LoadValues builds a case-insensitive map from sections
 * to keys. The typed getters look keys up, expand environment variables, parse the text, and fall
 * back to built-in defaults when a key is absent or fails to parse. Several settings are looked up
 * in a preferred section and then a second one through the *Any helpers. UpdateValues rewrites the
 * file line by line and keeps comments and ordering.
 */
using System.Globalization;

namespace AirClip.Config;

internal static class IniConfigLoader
{
    public static AppConfig LoadOrCreate(string path)
    {
        // A missing file is created from DefaultIni before reading, so LoadValues always has a
        // file to open; an existing file is not rewritten here.
        if (!File.Exists(path))
        {
            File.WriteAllText(path, DefaultIni());
        }

        var values = LoadValues(path);
        // Used only when OutputFolder is absent from both AudioOutput and Recording; the default
        // file supplies a %USERPROFILE% path that GetAny expands instead.
        var documentsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "AirClipRecordings");

        // Each audio setting is read from AudioInput first and Audio second; the first section
        // holding the key wins even if its value fails to parse, in which case the numeric
        // fallback applies.
        var audio = new AudioConfig(
            GetCaptureMode(values),
            GetAny(values, "LoopbackDevice", "Default", "AudioInput", "Audio"),
            GetAny(values, "CaptureDevice", "CABLE Output", "AudioInput", "Audio"),
            GetAny(values, "MonitorDevice", "Default", "AudioInput", "Audio"),
            GetBoolAny(values, "EnableMonitor", true, "AudioInput", "Audio"),
            GetBoolAny(values, "SuppressSystemSoundsWhileRecording", true, "AudioInput", "Audio"),
            GetIntAny(values, "MonitorVolume", 100, "AudioInput", "Audio"),
            GetIntAny(values, "SampleRate", 48_000, "AudioInput", "Audio"),
            GetIntAny(values, "Channels", 2, "AudioInput", "Audio"),
            GetIntAny(values, "BufferMilliseconds", 100, "AudioInput", "Audio"));

        // The gain is parsed with the invariant culture and then clamped to -24..24 dB, so "30"
        // becomes 24 and unparseable text becomes 0.
        var microphone = new MicrophoneConfig(
            GetBoolAny(values, "IncludeMicrophone", false, "Microphone", "Mic"),
            GetAny(values, "MicrophoneDevice", "Default", "Microphone", "Mic"),
            Math.Clamp(GetDoubleAny(values, "MicrophoneGainDb", 0, "Microphone", "Mic"), -24, 24),
            GetBoolAny(values, "Muted", false, "Microphone", "Mic"));

        var outputFolder = GetAny(values, "OutputFolder", documentsFolder, "AudioOutput", "Recording");
        // RecordMode and the three timing values come only from Recording. SnapBackSeconds is
        // clamped to 1..60 and CueResumePreRollMilliseconds to 0..5000, so 90 becomes 60 and -10
        // becomes 0; PreRollMilliseconds is not range-checked.
        var recording = new RecordingConfig(
            Get(values, "Recording", "RecordMode", "Toggle"),
            outputFolder,
            GetRecordingQuality(values),
            GetAny(values, "Prefix", "AirClip", "AudioOutput", "Recording"),
            GetAny(values, "FileNamePattern", "{Prefix}_{yyyyMMdd}_{HHmmss}.{Ext}", "AudioOutput", "Recording"),
            GetBoolAny(values, "AutoCreateFolder", true, "AudioOutput", "Recording"),
            GetInt(values, "Recording", "PreRollMilliseconds", 750),
            Math.Clamp(GetInt(values, "Recording", "SnapBackSeconds", 30), 1, 60),
            Math.Clamp(GetInt(values, "Recording", "CueResumePreRollMilliseconds", 500), 0, 5000),
            GetBoolAny(values, "OpenFolderAfterSave", true, "AudioOutput", "Recording"));

        // These values are read only from AutoMode and are used as read, with no range checks or
        // ordering between the two thresholds.
        var autoMode = new AutoModeConfig(
            GetDouble(values, "AutoMode", "StartThresholdDb", -40),
            GetDouble(values, "AutoMode", "StopThresholdDb", -45),
            GetInt(values, "AutoMode", "SilenceDurationSeconds", 3),
            GetInt(values, "AutoMode", "MinClipSeconds", 2),
            GetInt(values, "AutoMode", "PreRollMilliseconds", 500));

        // Hotkeys are kept as raw text such as "Ctrl+Shift+R"; nothing in this loader validates
        // them.
        var hotkeys = new HotkeyConfig(
            Get(values, "Hotkeys", "ToggleRecord", "Ctrl+Shift+R"),
            Get(values, "Hotkeys", "TogglePause", "Space"),
            Get(values, "Hotkeys", "ToggleAutoMode", "Ctrl+Shift+A"),
            Get(values, "Hotkeys", "OneShotRecord", "Ctrl+Shift+O"),
            Get(values, "Hotkeys", "SnapBackRecord", "Ctrl+Shift+S"),
            Get(values, "Hotkeys", "CueRecord", "Ctrl+Shift+C"));

        var app = new GeneralAppConfig(
            GetBool(values, "App", "StartMinimized", true),
            GetBool(values, "App", "ShowNotifications", true),
            GetBool(values, "App", "DisableMiniDeckToolTips", false),
            Get(values, "App", "LogFile", "AirClip.log"),
            GetInt(values, "App", "LogRetentionDays", 10));

        // The default file writes no Left or Top, so the -1 fallbacks apply until values are saved
        // through UpdateValue.
        var miniDeck = new MiniDeckConfig(
            GetInt(values, "MiniDeck", "Left", -1),
            GetInt(values, "MiniDeck", "Top", -1),
            GetBool(values, "MiniDeck", "TopMost", false));

        return new AppConfig(audio, microphone, recording, autoMode, hotkeys, app, miniDeck);
    }

    /// <summary>
    /// Keys that appear before any header go into section "". Lines starting with ';' or '#' are
    /// skipped, as are lines with no '=' or with '=' first. Inline comments stay in the stored
    /// value.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> LoadValues(string path)
    {
        var values = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var currentSection = "";

        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();

            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                currentSection = line[1..^1].Trim();
                // TryAdd keeps the existing dictionary when a header repeats, so two [Recording]
                // blocks merge, with later keys overwriting earlier ones.
                values.TryAdd(currentSection, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                continue;
            }

            var index = line.IndexOf('=');
            if (index <= 0)
            {
                continue;
            }

            // Needed for keys that appear before any header, whose section "" was never added by a
            // header line.
            values.TryAdd(currentSection, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            // Splits at the first '=', so "a=b=c" gives key "a" and value "b=c".
            values[currentSection][line[..index].Trim()] = line[(index + 1)..].Trim();
        }

        return values;
    }

    private static string Get(Dictionary<string, Dictionary<string, string>> values, string section, string key, string fallback)
    {
        // Values are expanded from environment variables, such as %USERPROFILE%. Inline comments
        // are not removed, so "SampleRate=48000 ; note" fails the int parse in GetIntAny and falls
        // back to 48000.
        return values.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value)
            ? Environment.ExpandEnvironmentVariables(value)
            : fallback;
    }

    private static int GetInt(Dictionary<string, Dictionary<string, string>> values, string section, string key, int fallback)
    {
        return int.TryParse(Get(values, section, key, fallback.ToString()), out var parsed) ? parsed : fallback;
    }

    private static double GetDouble(Dictionary<string, Dictionary<string, string>> values, string section, string key, double fallback)
    {
        // Parsing uses the invariant culture, so "-40.5" reads the same on every system and
        // "-40,5" yields the fallback.
        return double.TryParse(Get(values, section, key, fallback.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    }

    private static bool GetBool(Dictionary<string, Dictionary<string, string>> values, string section, string key, bool fallback)
    {
        // Only 1, true, yes and on mean true; any other text, such as "2" or a typo, reads as
        // false even when the fallback is true.
        var value = StripInlineComment(Get(values, section, key, fallback ? "1" : "0")).Trim();
        return value.Equals("1", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("on", StringComparison.OrdinalIgnoreCase);
    }

    private static string StripInlineComment(string value)
    {
        // Takes the earliest ';' or '#'. DefaultIfEmpty(-1) keeps Min from throwing when neither
        // character occurs, so "1 ; note" becomes "1 " and "1" stays whole.
        var commentMarkers = new[] { value.IndexOf(';'), value.IndexOf('#') }
            .Where(index => index >= 0)
            .DefaultIfEmpty(-1)
            .Min();

        return commentMarkers < 0 ? value : value[..commentMarkers];
    }

    private static CaptureMode GetCaptureMode(Dictionary<string, Dictionary<string, string>> values)
    {
        // The CaptureMode key is taken from AudioInput, otherwise from Audio. Only the three
        // VB-Cable spellings select VBCable; any other text, including an empty value, gives
        // Loopback.
        if ((values.TryGetValue("AudioInput", out var keys) && keys.TryGetValue("CaptureMode", out var mode)) ||
            (values.TryGetValue("Audio", out keys) && keys.TryGetValue("CaptureMode", out mode)))
        {
            return mode.Equals("VBCable", StringComparison.OrdinalIgnoreCase) ||
                   mode.Equals("VB-CABLE", StringComparison.OrdinalIgnoreCase) ||
                   mode.Equals("VB Cable", StringComparison.OrdinalIgnoreCase)
                ? CaptureMode.VBCable
                : CaptureMode.Loopback;
        }

        // Compatibility for existing configs/documentation that predate CaptureMode.
        if (GetAny(values, "CaptureDevice", "", "AudioInput", "Audio").Contains("CABLE Output", StringComparison.OrdinalIgnoreCase))
        {
            // This is reached only when neither section has CaptureMode; the default file always
            // writes that key.
            return CaptureMode.VBCable;
        }

        return CaptureMode.Loopback;
    }

    private static RecordingQuality GetRecordingQuality(Dictionary<string, Dictionary<string, string>> values)
    {
        // An explicit preset wins, and a blank value counts as absent.
        var explicitQuality = GetAny(values, "RecordingQuality", "", "AudioOutput", "Recording");
        if (!string.IsNullOrWhiteSpace(explicitQuality))
        {
            return RecordingQualityPresets.Parse(explicitQuality);
        }

        // Format and Mp3BitrateKbps are read only from Recording. Without Format=wav the bitrate
        // picks a band: 64 or less, 65–96, 97–128, or above. For example, 112 gives
        // StandardMusicMp3, 192 gives HighQualityMusicMp3, and a missing bitrate counts as 128.
        if (Get(values, "Recording", "Format", "mp3").Equals("wav", StringComparison.OrdinalIgnoreCase))
        {
            return RecordingQuality.OriginalWav;
        }

        var bitrate = GetInt(values, "Recording", "Mp3BitrateKbps", 128);
        return bitrate switch
        {
            <= 64 => RecordingQuality.VoiceSmallestMp3,
            <= 96 => RecordingQuality.SpeechPodcastMp3,
            <= 128 => RecordingQuality.StandardMusicMp3,
            _ => RecordingQuality.HighQualityMusicMp3
        };
    }

    private static string GetAny(Dictionary<string, Dictionary<string, string>> values, string key, string fallback, params string[] sections)
    {
        // Sections are tried in the order given. The first one containing the key wins, even when
        // its value is empty; an empty value then fails the numeric parses and yields the
        // fallback.
        foreach (var section in sections)
        {
            if (values.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value))
            {
                return Environment.ExpandEnvironmentVariables(value);
            }
        }

        return fallback;
    }

    private static int GetIntAny(Dictionary<string, Dictionary<string, string>> values, string key, int fallback, params string[] sections)
    {
        return int.TryParse(GetAny(values, key, fallback.ToString(), sections), out var parsed) ? parsed : fallback;
    }

    private static bool GetBoolAny(Dictionary<string, Dictionary<string, string>> values, string key, bool fallback, params string[] sections)
    {
        var value = StripInlineComment(GetAny(values, key, fallback ? "1" : "0", sections)).Trim();
        return value.Equals("1", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("on", StringComparison.OrdinalIgnoreCase);
    }

    private static double GetDoubleAny(Dictionary<string, Dictionary<string, string>> values, string key, double fallback, params string[] sections)
    {
        return double.TryParse(GetAny(values, key, fallback.ToString(), sections), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    }

    public static void UpdateValue(string path, string section, string key, string value)
    {
        UpdateValues(path, [new IniValue(section, key, value)]);
    }

    public static void UpdateValues(string path, IEnumerable<IniValue> updates)
    {
        // A missing file starts as an empty list. All updates are applied in sequence to the
        // in-memory lines and the file is written once, so a later update to the same key
        // overwrites an earlier one.
        var lines = File.Exists(path)
            ? File.ReadAllLines(path).ToList()
            : new List<string>();

        foreach (var update in updates)
        {
            UpsertValue(lines, update.Section, update.Key, update.Value);
        }

        File.WriteAllLines(path, lines);
    }

    /// <summary>
    /// Only the first matching header is used, compared after trimming and ignoring case. A missing
    /// section is appended with a blank separator line unless the file already ends blank.
    /// </summary>
    private static void UpsertValue(List<string> lines, string section, string key, string value)
    {
        var sectionHeader = $"[{section}]";
        var sectionIndex = lines.FindIndex(line => line.Trim().Equals(sectionHeader, StringComparison.OrdinalIgnoreCase));

        if (sectionIndex < 0)
        {
            if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[^1]))
            {
                lines.Add("");
            }

            lines.Add(sectionHeader);
            lines.Add($"{key}={value}");
            return;
        }

        var sectionEnd = lines.Count;
        // The scan stops at the next header, so a key of the same name in a later section is not
        // touched.
        for (var index = sectionIndex + 1; index < lines.Count; index++)
        {
            var trimmed = lines[index].Trim();
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                sectionEnd = index;
                break;
            }

            var separator = trimmed.IndexOf('=');
            if (separator > 0 && trimmed[..separator].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                // The whole line is replaced, so an inline comment after the old value is lost and
                // the key takes the casing passed in.
                lines[index] = $"{key}={value}";
                return;
            }
        }

        // A new key goes just before the next header, after any trailing blank or comment lines of
        // the section, or at the file end when no header follows.
        lines.Insert(sectionEnd, $"{key}={value}");
    }

    private static string DefaultIni()
    {
        // The raw string literal drops the indentation of the closing quotes from every line.
        // Muted, Left and Top are not written, so their fallbacks apply.
        return """
        [AudioInput]
        ; Loopback records what is already playing through Windows.
        CaptureMode=Loopback
        LoopbackDevice=Default

        ; Advanced VB-CABLE settings. These are ignored while CaptureMode=Loopback.
        CaptureDevice=CABLE Output
        MonitorDevice=Default
        EnableMonitor=1
        ; Temporarily sets Windows System sounds to 0% while recording or armed.
        SuppressSystemSoundsWhileRecording=1
        MonitorVolume=100
        SampleRate=48000
        Channels=2
        BufferMilliseconds=100

        [Microphone]
        ; Pro feature. Records the selected microphone into the final mixed file.
        ; Use headphones for best results and to avoid speaker bleed.
        IncludeMicrophone=0
        MicrophoneDevice=Default
        MicrophoneGainDb=0

        [AudioOutput]
        OutputFolder=%USERPROFILE%\Documents\AirClipRecordings
        ; Presets: VoiceSmallestMp3, SpeechPodcastMp3, StandardMusicMp3,
        ; HighQualityMusicMp3, CdQualityWav, OriginalWav.
        RecordingQuality=StandardMusicMp3
        Prefix=AirClip
        FileNamePattern={Prefix}_{yyyyMMdd}_{HHmmss}.{Ext}
        AutoCreateFolder=1
        OpenFolderAfterSave=1

        [Recording]
        RecordMode=Toggle
        PreRollMilliseconds=750
        SnapBackSeconds=30
        CueResumePreRollMilliseconds=500

        [AutoMode]
        StartThresholdDb=-40
        StopThresholdDb=-45
        SilenceDurationSeconds=3
        MinClipSeconds=2
        PreRollMilliseconds=500

        [Hotkeys]
        ToggleRecord=Ctrl+Shift+R
        TogglePause=Space
        ToggleAutoMode=Ctrl+Shift+A
        OneShotRecord=Ctrl+Shift+O
        SnapBackRecord=Ctrl+Shift+S
        CueRecord=Ctrl+Shift+C

        [App]
        StartMinimized=1
        ; Loopback mode records Windows playback audio. Notification sounds can be captured.
        ; Turn this off if tray balloons become distracting in your workflow.
        ShowNotifications=1
        DisableMiniDeckToolTips=0
        LogFile=AirClip.log
        LogRetentionDays=10

        [MiniDeck]
        ; TopMost=1 keeps the Mini Deck above other windows.
        TopMost=0
        """;
    }

    /// <summary>
    /// Section and Key are matched against the file ignoring case; Value is written verbatim after
    /// '='.
    /// </summary>
    public sealed record IniValue(string Section, string Key, string Value);
}
