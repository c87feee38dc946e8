/*
 * Registers system-wide hotkeys through GlobalHotkey, then checks them against a simulated key
 * press and against combinations that cannot be registered.
 */
using System.Diagnostics;
using AirClip.Hotkeys;

namespace AirClip.Tests;

public class GlobalHotkeyTests
{
    [Fact]
    public void PressedCombinationRaisesPressed()
    {
        using var folder = new TestFolder();
        using var hotkey = new GlobalHotkey("Ctrl+Shift+F9", folder.Logger);
        var pressed = false;
        hotkey.Pressed += (_, _) => pressed = true;
        Assert.True(hotkey.Register());

        // xdotool sends the key combination to the X server; the loop then pumps the message queue
        // for up to five seconds so the Pressed handler can run on this thread.
        Process.Start(new ProcessStartInfo("xdotool", "key ctrl+shift+F9") { UseShellExecute = false })!.WaitForExit();
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!pressed && DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }

        Assert.True(pressed);
    }

    [Theory]
    [InlineData("Ctrl+Alt+BrowserHome")]
    [InlineData("Ctrl+Shift+F9")]
    public void UnmappableOrTakenCombinationIsNotRegistered(string text)
    {
        using var folder = new TestFolder();
        using var held = new GlobalHotkey("Ctrl+Shift+F9", folder.Logger);
        held.Register();
        using var hotkey = new GlobalHotkey(text, folder.Logger);

        // Register returns false both for a key that has no mapping and for a combination that
        // another instance already holds.
        Assert.False(hotkey.Register());
    }
}
