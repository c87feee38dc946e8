/*
 * Commands that another AirClip copy passes to the running one.
 */
namespace AirClip.Automation;

internal enum AutomationCommand
{
    None,
    Auto,
    OneShot,
    Stop
}
