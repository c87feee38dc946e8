/*
 * Features checked against the licence, and the Free and Pro tiers.
 */
namespace AirClip.Licensing;

internal enum AirClipFeature
{
    ManualRecording,
    SnapBackRecording,
    CueRecording,
    OneShotRecording,
    AutoRecording,
    SilenceSkipping
}

internal enum FeatureTier
{
    Free,
    Pro
}
