/*
 * Carries a success flag and a reply message whose text begins with "OK " or "ERR ".
 */
namespace AirClip.Automation;

internal sealed record AutomationCommandResult(bool Success, string Message)
{
    public static AutomationCommandResult Ok(string message) => new(true, "OK " + message);

    public static AutomationCommandResult Error(string message) => new(false, "ERR " + message);
}
