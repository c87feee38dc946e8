/*
 * Builds the program's context over a temp ini and one render endpoint, then drives its engine
 * from outside. The private engine is read by reflection, the pause hotkey is pressed through
 * xdotool, and an ini edit made during Snap-Back is checked in the log to be deferred until the
 * clip stops. Pump runs the WinForms message loop on the test thread so that the hotkey and other
 * queued messages get handled while the test waits.
 */
using System.Diagnostics;
using System.Reflection;
using AirClip.Audio;
using AirClip.Automation;
using AirClip.Config;

namespace AirClip.Tests;

/// <summary>
/// The engine, hotkeys and config watcher as the program's context joins them.
/// </summary>
[Collection("AudioDevices")]
public sealed class AppContextTests
{
    [Fact]
    public void PauseKeyStartsACueAndAReloadWaitsForTheSnapBackClip()
    {
        using var folder = new TestFolder();
        Directory.CreateDirectory(Path.Combine(folder.Path, "devices", "render", "Speakers"));
        Environment.SetEnvironmentVariable("AIRCLIP_AUDIO_DEVICES", Path.Combine(folder.Path, "devices"));
        folder.Write("AirClip.ini", $"[AudioOutput]\nOutputFolder={folder.Path}\n[App]\nShowNotifications=0\n[Hotkeys]\nTogglePause=Ctrl+Shift+F8");
        var config = IniConfigLoader.LoadOrCreate(folder.ConfigPath);
        using var context = new AirClipAppContext(config, folder.ConfigPath, folder.Logger, folder.FreeLicense(), AutomationCommand.None);
        // The context keeps its engine in the private field _audioEngine, so it is read by
        // reflection; a renamed field makes this line throw.
        var engine = (AudioEngine)typeof(AirClipAppContext).GetField("_audioEngine", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(context)!;
        // The condition is never true, so this just pumps messages for the full 300 ms to let the
        // context finish starting.
        Pump(TimeSpan.FromMilliseconds(300), () => false);

        // Cue and Snap-Back are Pro, so they are called on the engine.
        engine.ToggleCueRecording();
        // Ctrl+Shift+F8 is the TogglePause binding written into the ini above; the cue leaves the
        // engine cue-paused (as AudioEngineTests asserts), so the key press is expected to move it
        // to Recording.
        Process.Start(new ProcessStartInfo("xdotool", "key ctrl+shift+F8") { UseShellExecute = false })!.WaitForExit();
        Assert.True(Pump(TimeSpan.FromSeconds(5), () => engine.Status == AirClipStatus.Recording));
        engine.StopRecording();

        // Snap-Back needs audio in the listening buffer, which the stop emptied.
        Pump(TimeSpan.FromMilliseconds(200), () => false);
        engine.ToggleSnapBackRecording();
        IniConfigLoader.UpdateValue(folder.ConfigPath, "Recording", "PreRollMilliseconds", "600");
        // Pump returns false only if the status stayed SnapBackRecording for the whole 2 s, so the
        // ini change must not interrupt the running clip.
        Assert.False(Pump(TimeSpan.FromSeconds(2), () => engine.Status != AirClipStatus.SnapBackRecording));
        Assert.Contains("Config reload deferred", File.ReadAllText(Path.Combine(folder.Path, "AirClip.log")));
        engine.StopRecording();
        // The log is read with no pumping after StopRecording, so the deferred reload has to be
        // logged by the time StopRecording returns.
        Assert.Contains("Reloading config", File.ReadAllText(Path.Combine(folder.Path, "AirClip.log")));
    }

    /// <summary>
    /// Checks done every 10 ms while pumping, up to the limit, then evaluates it once more so a
    /// condition met on the final pass still counts.
    /// </summary>
    private static bool Pump(TimeSpan limit, Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed < limit)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }

        return done();
    }
}
