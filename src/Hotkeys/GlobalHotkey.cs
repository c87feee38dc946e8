/*
 * Registers one system-wide hotkey from its text form and raises Pressed when Windows reports that
 * key. The object is itself a hidden native window: the constructor creates its handle,
 * RegisterHotKey binds the hotkey to that handle, and the WM_HOTKEY messages then arrive in
 * WndProc. Construct it, subscribe to Pressed, then call Register; Dispose unregisters before the
 * handle is destroyed.
 */
using System.Runtime.InteropServices;
using AirClip.Config;
using AirClip.Logging;

namespace AirClip.Hotkeys;

internal sealed class GlobalHotkey : NativeWindow, IDisposable
{
    private const int WmHotkey = 0x0312;

    /// <summary>
    /// The low 16 bits of the tick count, so the id is in 0..65535. WndProc compares WParam with
    /// it, so WM_HOTKEY messages carrying any other id are ignored.
    /// </summary>
    private readonly int _id = Environment.TickCount & 0xffff;
    private readonly string _hotkeyText;
    private readonly AppLogger _logger;
    private bool _registered;

    public GlobalHotkey(string hotkeyText, AppLogger logger)
    {
        _hotkeyText = hotkeyText;
        _logger = logger;
        // The handle must exist before Register runs, since RegisterHotKey ties the hotkey to it.
        CreateHandle(new CreateParams { Caption = "" });
    }

    public event EventHandler? Pressed;

    public bool Register()
    {
        // Repeated calls return true without registering a second time.
        if (_registered)
        {
            return true;
        }

        if (!HotkeyParser.TryParse(_hotkeyText, out var parsed))
        {
            _logger.Warn($"Invalid hotkey: {_hotkeyText}");
            return false;
        }

        // _registered keeps the API result, so after a failed registration Unregister does
        // nothing.
        _registered = RegisterHotKey(Handle, _id, (uint)parsed.Modifiers, (uint)parsed.Key);
        if (_registered)
        {
            _logger.Info($"Hotkey registered: {_hotkeyText}");
        }
        else
        {
            _logger.Warn($"Hotkey registration failed: {_hotkeyText}");
        }

        return _registered;
    }

    public void Unregister()
    {
        if (!_registered)
        {
            return;
        }

        UnregisterHotKey(Handle, _id);
        _registered = false;
        _logger.Info($"Hotkey unregistered: {_hotkeyText}");
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmHotkey && m.WParam.ToInt32() == _id)
        {
            Pressed?.Invoke(this, EventArgs.Empty);
        }

        // Every message, hotkeys included, still goes to the base window for its default handling.
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        // This runs first so that Handle is still valid when the hotkey is removed.
        Unregister();
        try
        {
            DestroyHandle();
        }
        catch (InvalidCastException)
        {
            // Mono's X11 driver takes every window it destroys for a control's. The window is then
            // only released, and goes with the process.
            ReleaseHandle();
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
