/*
 * Describes one recording quality choice: name, format, extension and optional sample rate,
 * channels and bitrate.
 */
using AirClip.Audio;

namespace AirClip.Config;

internal sealed record RecordingQualityPreset(
    RecordingQuality Quality,
    string DisplayName,
    string Format,
    string Extension,
    int? SampleRate,
    int? Channels,
    int? Mp3BitrateKbps,
    bool UseOriginalCaptureFormat);
