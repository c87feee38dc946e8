/*
 * Bundles seven string values into a positional record whose instances compare by value.
 */
namespace AirClip.Tray;

internal sealed record RuntimeSettingsSnapshot(
    string Status,
    string ActiveCaptureDevice,
    string CaptureFormat,
    string RequestedMonitorDevice,
    string ActiveMonitorDevice,
    string ActiveMicrophoneDevice,
    string LastRmsDb);
