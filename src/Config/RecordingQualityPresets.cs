/*
 * Holds a fixed table of six quality presets and maps a quality value or saved text to one of
 * them, falling back to Standard Music MP3 when nothing matches.
 */
using AirClip.Audio;

namespace AirClip.Config;

internal static class RecordingQualityPresets
{
    public static IReadOnlyList<RecordingQualityPreset> All { get; } =
    [
        new(RecordingQuality.VoiceSmallestMp3, "Voice / Smallest MP3", "mp3", "mp3", 22050, 1, 64, false),
        new(RecordingQuality.SpeechPodcastMp3, "Speech / Podcast MP3", "mp3", "mp3", 32000, 1, 96, false),
        new(RecordingQuality.StandardMusicMp3, "Standard Music MP3", "mp3", "mp3", 44100, 2, 128, false),
        new(RecordingQuality.HighQualityMusicMp3, "High Quality Music MP3", "mp3", "mp3", 48000, 2, 192, false),
        new(RecordingQuality.CdQualityWav, "CD-quality WAV", "wav", "wav", 44100, 2, null, false),
        new(RecordingQuality.OriginalWav, "Original WAV", "wav", "wav", null, null, null, true)
    ];

    /// <summary>
    /// All[2] is the StandardMusicMp3 entry, so a quality value absent from the table yields 44100
    /// Hz stereo 128 kbps MP3.
    /// </summary>
    public static RecordingQualityPreset Get(RecordingQuality quality)
        => All.FirstOrDefault(preset => preset.Quality == quality) ?? All[2];

    public static RecordingQuality Parse(string? value)
    {
        // Enum names match case-insensitively first, so "cdqualitywav" gives CdQualityWav.
        if (Enum.TryParse<RecordingQuality>(value, true, out var quality))
            return quality;
        // Display names are tried next, e.g. "original wav" gives OriginalWav; null or unmatched
        // text gives StandardMusicMp3.
        return All.FirstOrDefault(p => p.DisplayName.Equals(value, StringComparison.OrdinalIgnoreCase))?.Quality
            ?? RecordingQuality.StandardMusicMp3;
    }
}
