/*
 * Opens the mini deck through the tray controller and checks that status changes reach its buttons
 * and that its position is saved. Private members are reached by reflection: ToggleMiniDeck shows
 * the form, and the _miniDeck field gives the instance to inspect.
 */
using AirClip.Audio;
using AirClip.Config;
using AirClip.Tray;
using System.Drawing;
using System.Reflection;

namespace AirClip.Tests;

public sealed class MiniDeckTests
{
    /// <summary>
    /// The deck as a left click opens it: free-edition modes stay disabled and marked, Stop and
    /// Pause follow the status, and a move is written to the ini only at the idle point.
    /// </summary>
    [Fact]
    public void TrayStatusReachesTheDeckAndIdleWritesItsMovedPosition()
    {
        using var folder = new TestFolder();
        using var engine = new AudioEngine(IniConfigLoader.LoadOrCreate(folder.ConfigPath), folder.Logger);
        using var tray = new TrayController(engine, IniConfigLoader.LoadOrCreate(folder.ConfigPath), folder.ConfigPath, folder.Logger, folder.FreeLicense());
        typeof(TrayController).GetMethod("ToggleMiniDeck", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(tray, null);
        var deck = (MiniDeckForm)typeof(TrayController).GetField("_miniDeck", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray)!;
        // Find matches on a substring and uses Single, so each search text must pick out exactly
        // one button; labels carry suffixes such as "(Pro)" and "(Active)".
        Button Find(string text) => deck.Controls.OfType<Button>().Single(button => button.Text.Contains(text));

        tray.UpdateStatus(AirClipStatus.Monitoring);
        Assert.True(deck.Visible);
        Assert.All(new[] { "Record Now", "Snap-Back", "Cue Record", "One-Shot", "Auto" }, text => Assert.False(Find(text + " (Pro)").Enabled));
        Assert.False(Find("Stop").Enabled);

        tray.UpdateStatus(AirClipStatus.Recording);
        Assert.True(Find("Stop").Enabled);
        Assert.True(Find("Pause").Enabled);
        // While recording, the Record Now label gains "(Active)" before its "(Pro)" suffix, and
        // the button stays disabled in the free edition.
        Assert.False(Find("Record Now (Active) (Pro)").Enabled);

        deck.Location = new Point(123, 45);
        // The move made while recording has not reached the ini yet, which still holds the default
        // of -1.
        Assert.Equal(-1, IniConfigLoader.LoadOrCreate(folder.ConfigPath).MiniDeck.Left);
        tray.UpdateStatus(AirClipStatus.Monitoring);
        Assert.False(Find("Stop").Enabled);
        var saved = IniConfigLoader.LoadOrCreate(folder.ConfigPath).MiniDeck;
        Assert.Equal((123, 45), (saved.Left, saved.Top));
    }
}
