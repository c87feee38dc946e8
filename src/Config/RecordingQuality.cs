/*
 * Keys of the recording presets, saved to the ini by name.
 */
namespace AirClip.Config;

internal enum RecordingQuality
{
    VoiceSmallestMp3,
    SpeechPodcastMp3,
    StandardMusicMp3,
    HighQualityMusicMp3,
    CdQualityWav,
    OriginalWav
}
