/*
 * Starts an engine over one render endpoint and an AutomationCommandServer that passes each
 * command it receives to the engine's ExecuteAutomationCommand, then uses the static Send to check
 * both the replies and the engine's state. A second test checks that Send gives up within its
 * timeout when nothing is listening.
 */
using System.Diagnostics;
using AirClip.Audio;
using AirClip.Automation;
using AirClip.Config;

namespace AirClip.Tests;

public class AutomationCommandServerTests
{
    [Fact]
    public void SentCommandsReachTheRunningEngine()
    {
        using var folder = new TestFolder();
        var devices = Path.Combine(folder.Path, "devices");
        Directory.CreateDirectory(Path.Combine(devices, "render", "Speakers"));
        Environment.SetEnvironmentVariable("AIRCLIP_AUDIO_DEVICES", devices);
        folder.Write("AirClip.ini", "[App]\nShowNotifications=0");
        using var engine = new AudioEngine(IniConfigLoader.LoadOrCreate(folder.ConfigPath), folder.Logger);
        engine.Start();
        using var server = new AutomationCommandServer(engine.ExecuteAutomationCommand, folder.Logger);
        server.Start();

        // The last argument is the timeout in milliseconds, the same one the second test shortens
        // to 300.
        Assert.Equal(new AutomationCommandResult(true, "OK Auto armed"), AutomationCommandServer.Send(AutomationCommand.Auto, 2500));
        Assert.True(engine.AutoModeArmed);
        // While auto mode is armed, OneShot is refused, and the reply names the current status.
        Assert.Equal(new AutomationCommandResult(false, "ERR AirClip is busy: AutoArmed"), AutomationCommandServer.Send(AutomationCommand.OneShot, 2500));
        Assert.Equal("OK Stopped", AutomationCommandServer.Send(AutomationCommand.Stop, 2500).Message);
        Assert.False(engine.AutoModeArmed);
    }

    [Fact]
    public void SendWithNoRunningCopyCannotContactItWithinTheTimeout()
    {
        var watch = Stopwatch.StartNew();
        var result = AutomationCommandServer.Send(AutomationCommand.Stop, 300);

        Assert.False(result.Success);
        Assert.Contains("Could not contact", result.Message);
        // Allows up to 1.5 s for a 300 ms timeout, so the failure must come from the timeout and
        // not from a longer wait.
        Assert.InRange(watch.ElapsedMilliseconds, 0, 1500);
    }
}
