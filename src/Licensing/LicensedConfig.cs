/*
 * Cuts a config down to what the Free edition allows and returns it unchanged under Pro. Without
 * Pro, VBCable capture becomes Loopback with monitoring off, the microphone is excluded, and any
 * quality preset whose extension is mp3 becomes CdQualityWav. Every change goes through with, so
 * the input record is left as it was.
 */
using AirClip.Config;

namespace AirClip.Licensing;

internal static class LicensedConfig
{
    public static AppConfig Apply(AppConfig config, FeatureAvailability features)
    {
        if (features.Status.IsPro)
        {
            return config;
        }

        var audio = config.Audio.CaptureMode == CaptureMode.VBCable
            ? config.Audio with
            {
                CaptureMode = CaptureMode.Loopback,
                EnableMonitor = false
            }
            : config.Audio;

        var recording = IsMp3(config.Recording.RecordingQuality)
            ? config.Recording with { RecordingQuality = RecordingQuality.CdQualityWav }
            : config.Recording;

        return config with
        {
            Audio = audio,
            Microphone = config.Microphone with { IncludeMicrophone = false },
            Recording = recording
        };
    }

    private static bool IsMp3(RecordingQuality quality)
    {
        return RecordingQualityPresets.Get(quality).Extension.Equals("mp3", StringComparison.OrdinalIgnoreCase);
    }
}
