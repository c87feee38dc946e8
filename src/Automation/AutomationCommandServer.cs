// TEMPORARY skeleton
using AirClip.Logging;
namespace AirClip.Automation;
internal sealed class AutomationCommandServer : IDisposable
{
    public AutomationCommandServer(Func<AutomationCommand, AutomationCommandResult> handler, AppLogger logger) { }
    public void Start() { }
    public void Dispose() { }
    public static AutomationCommandResult Send(AutomationCommand command, int timeoutMilliseconds) => throw new NotImplementedException();
}
