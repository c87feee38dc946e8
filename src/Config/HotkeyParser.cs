using System.Windows.Forms;

namespace AirClip.Config;

/// <summary>
/// Modifiers and Key pair parsed from text such as "Ctrl+Shift+R"; Keys.None means no usable key
/// was found.
/// </summary>
internal sealed record ParsedHotkey(HotkeyModifiers Modifiers, Keys Key);

internal static class HotkeyParser
{
    public static bool TryParse(string value, out ParsedHotkey hotkey)
    {
        hotkey = new ParsedHotkey(HotkeyModifiers.None, Keys.None);

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var modifiers = HotkeyModifiers.None;
        var key = Keys.None;

        foreach (var token in value.Split('+').Select(part => part.Trim()).Where(part => part.Length > 0))
        {
            if (token.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("Control", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= HotkeyModifiers.Ctrl;
                continue;
            }

            if (token.Equals("Shift", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= HotkeyModifiers.Shift;
                continue;
            }

            if (token.Equals("Alt", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= HotkeyModifiers.Alt;
                continue;
            }

            if (token.Equals("Win", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("Windows", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= HotkeyModifiers.Win;
                continue;
            }

            // Any token that is neither a modifier nor a Keys name is silently skipped, and a
            // later key token replaces an earlier one, so "A+B" yields B. A single digit is the
            // digit key ("1" is Keys.D1), not the Keys value 1.
            if (Enum.TryParse<Keys>(token is [>= '0' and <= '9'] ? "D" + token : token, true, out var parsedKey))
            {
                key = parsedKey;
            }
        }

        // A combination of modifiers alone, such as "Ctrl+Shift", is rejected because there is no
        // main key.
        if (key == Keys.None)
        {
            return false;
        }

        hotkey = new ParsedHotkey(modifiers, key);
        return true;
    }
}
