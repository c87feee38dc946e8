/*
 * Builds an endpoint tree with two render and three capture folders, Speakers marked default, and
 * checks how AudioDeviceFinder matches configured names and how SystemSoundsSuppressor saves and
 * restores the system-sounds volume. The tests rely on the process-wide AIRCLIP_AUDIO_DEVICES
 * variable and the stub's static volume table, which is why the class sits in the AudioDevices
 * collection, whose tests xUnit never runs in parallel.
 */
using AirClip.Audio;
using NAudio.CoreAudioApi;

namespace AirClip.Tests;

[Collection("AudioDevices")]
public sealed class AudioDeviceTests : IDisposable
{
    private readonly TestFolder _folder = new();

    public AudioDeviceTests()
    {
        foreach (var endpoint in new[] { "render/HDMI", "render/Speakers", "capture/CABLE Output (VB-Audio Virtual Cable)", "capture/Headset Microphone", "capture/Microphone" })
            Directory.CreateDirectory(Path.Combine(_folder.Path, endpoint));
        File.WriteAllText(Path.Combine(_folder.Path, "render", "Speakers", "default"), "");
        Environment.SetEnvironmentVariable("AIRCLIP_AUDIO_DEVICES", _folder.Path);
    }

    [Fact]
    public void DeviceNamesMatchDefaultThenExactThenContained()
    {
        var logger = _folder.Logger;
        Assert.Equal("Speakers", AudioDeviceFinder.FindLoopbackDevice("DEFAULT", logger)?.FriendlyName);
        Assert.Equal("Speakers", AudioDeviceFinder.FindPlaybackDevice("", logger)?.FriendlyName);
        // No capture folder holds a "default" file, so the default is the first by ordinal name:
        // "CABLE Output (VB-Audio Virtual Cable)" sorts before "Headset Microphone" and
        // "Microphone" because 'C' < 'H' < 'M'.
        Assert.Equal("CABLE Output (VB-Audio Virtual Cable)", AudioDeviceFinder.FindMicrophoneDevice("default", logger)?.FriendlyName);
        // "microphone" equals "Microphone" ignoring case, and the exact match wins over "Headset
        // Microphone", which only contains it.
        Assert.Equal("Microphone", AudioDeviceFinder.FindMicrophoneDevice("microphone", logger)?.FriendlyName);
        Assert.Equal("CABLE Output (VB-Audio Virtual Cable)", AudioDeviceFinder.FindCaptureDevice("cable output", logger)?.FriendlyName);
        // Microphone exists only as a capture endpoint, so the playback search finds nothing; the
        // next line expects the render names, in folder order, to be logged.
        Assert.Null(AudioDeviceFinder.FindPlaybackDevice("Microphone", logger));
        Assert.Contains("'HDMI', 'Speakers'", File.ReadAllText(Path.Combine(_folder.Path, "AirClip.log")));
    }

    [Fact]
    public void SuppressRemembersTheFirstVolumeAndRestoreRunsOnce()
    {
        // Speakers is the default render endpoint and its single session is the system-sounds one;
        // the stub stores its volume in a static table keyed by folder, so the suppressor reads
        // and writes this same value.
        var volume = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).AudioSessionManager.Sessions[0].SimpleAudioVolume;
        volume.Volume = 0.6f;
        var suppressor = new SystemSoundsSuppressor(_folder.Logger);
        suppressor.Suppress();
        // A second Suppress must not overwrite the remembered 0.6 with the 0 already set.
        suppressor.Suppress();
        Assert.Equal(0f, volume.Volume);
        suppressor.Restore();
        Assert.Equal(0.6f, volume.Volume);
        volume.Volume = 0.3f;
        // The second Restore must leave alone the 0.3 set by hand after the first one.
        suppressor.Restore();
        Assert.Equal(0.3f, volume.Volume);

        // With the variable cleared there is no endpoint, so the stub's GetDefaultAudioEndpoint
        // throws; Suppress is expected to log a warning rather than let it escape.
        Environment.SetEnvironmentVariable("AIRCLIP_AUDIO_DEVICES", null);
        suppressor.Suppress();
        Assert.Contains("WARN  System sounds", File.ReadAllText(Path.Combine(_folder.Path, "AirClip.log")));
    }

    public void Dispose() => _folder.Dispose();
}
