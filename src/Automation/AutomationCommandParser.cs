/*
 * Maps command-line arguments and pipe messages to an AutomationCommand. Parse scans the arguments
 * in order, strips any leading slashes and dashes, and returns the first argument it recognizes.
 * ToPipeText gives the lowercase word for a command, and FromPipeText sends that word back through
 * Parse, so a command survives the round trip.
 */
namespace AirClip.Automation;

internal static class AutomationCommandParser
{
    public static AutomationCommand Parse(string[] args)
    {
        foreach (var arg in args)
        {
            // Strips any mix of leading '/' and '-' characters, so "--Auto", "/auto" and "-/auto"
            // all become "auto"; trailing ones are kept.
            var normalized = arg.Trim().TrimStart('/', '-');

            if (normalized.Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                return AutomationCommand.Auto;
            }

            if (normalized.Equals("oneshot", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("one-shot", StringComparison.OrdinalIgnoreCase))
            {
                return AutomationCommand.OneShot;
            }

            if (normalized.Equals("stop", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("cancel", StringComparison.OrdinalIgnoreCase))
            {
                return AutomationCommand.Stop;
            }
        }

        // None is returned when args is empty or when no argument matched.
        return AutomationCommand.None;
    }

    public static string ToPipeText(AutomationCommand command)
    {
        return command switch
        {
            AutomationCommand.Auto => "auto",
            AutomationCommand.OneShot => "oneshot",
            AutomationCommand.Stop => "stop",
            _ => "none"
        };
    }

    public static AutomationCommand FromPipeText(string value)
    {
        // The pipe text gets the same matching as a command-line argument, so "one-shot" and
        // "cancel" are accepted too.
        return Parse([value]);
    }
}
