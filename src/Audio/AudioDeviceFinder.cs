using AirClip.Logging;
using NAudio.CoreAudioApi;

namespace AirClip.Audio;

/// <summary>
/// Resolves the device names in AirClip.ini to active endpoints. A setting may hold only part of a
/// name (the default CaptureDevice=CABLE Output is part of the cable's full name), and each lookup
/// logs what it saw, because ShowDevices and device troubleshooting rely on that log.
/// </summary>
internal static class AudioDeviceFinder
{
    public static MMDevice? FindLoopbackDevice(string name, AppLogger logger) =>
        Find("Loopback device", DataFlow.Render, name, logger);

    public static MMDevice? FindPlaybackDevice(string name, AppLogger logger) =>
        Find("Playback device", DataFlow.Render, name, logger);

    public static MMDevice? FindCaptureDevice(string name, AppLogger logger) =>
        Find("Capture device", DataFlow.Capture, name, logger);

    public static MMDevice? FindMicrophoneDevice(string name, AppLogger logger) =>
        Find("Microphone device", DataFlow.Capture, name, logger);

    /// <summary>
    /// "Default" in any case, or an empty name, is the flow's default endpoint; otherwise an exact
    /// FriendlyName wins over the first one containing the name, both case-insensitive.
    /// </summary>
    private static MMDevice? Find(string kind, DataFlow flow, string name, AppLogger logger)
    {
        using var enumerator = new MMDeviceEnumerator();
        var devices = enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active).ToList();
        logger.Info($"{kind}: looking for '{name}' among {devices.Count} active {flow} endpoint(s): {string.Join(", ", devices.Select(d => $"'{d.FriendlyName}'"))}");

        MMDevice? match;
        if (string.IsNullOrWhiteSpace(name) || name.Equals("Default", StringComparison.OrdinalIgnoreCase))
        {
            match = enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia)
                ? enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia)
                : null;
        }
        else
        {
            match = devices.FirstOrDefault(d => d.FriendlyName.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? devices.FirstOrDefault(d => d.FriendlyName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        if (match is null)
            logger.Warn($"{kind}: no endpoint matches '{name}'.");
        else
            logger.Info($"{kind}: matched '{match.FriendlyName}'.");
        return match;
    }
}
