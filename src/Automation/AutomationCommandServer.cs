using System.IO.Pipes;
using AirClip.Logging;

namespace AirClip.Automation;

/// <summary>
/// Named-pipe server through which another copy of AirClip, started with a command line, passes
/// that command to the running copy. Each connection carries one line each way: the command's
/// pipe text in, the result's message out.
/// </summary>
internal sealed class AutomationCommandServer : IDisposable
{
    private const string PipeName = "AirClip.Automation";

    private readonly Func<AutomationCommand, AutomationCommandResult> _handler;
    private readonly AppLogger _logger;
    /// <summary>
    /// Captured at construction, so the handler runs on the UI thread that owns the engine and the
    /// tray; with no context it runs on the listening thread.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private Thread? _thread;
    private volatile bool _disposed;

    public AutomationCommandServer(Func<AutomationCommand, AutomationCommandResult> handler, AppLogger logger)
    {
        _handler = handler;
        _logger = logger;
    }

    public void Start()
    {
        _thread = new Thread(Listen) { IsBackground = true, Name = "AirClip automation pipe" };
        _thread.Start();
        _logger.Info("Automation command server listening on pipe " + PipeName);
    }

    /// <summary>
    /// Sends one command to the running copy. Every failure to connect or to get an answer in time
    /// is an error whose message contains "Could not contact".
    /// </summary>
    public static AutomationCommandResult Send(AutomationCommand command, int timeoutMilliseconds)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
            pipe.Connect(timeoutMilliseconds);
            var writer = new StreamWriter(pipe) { AutoFlush = true };
            writer.WriteLine(AutomationCommandParser.ToPipeText(command));
            var answer = new StreamReader(pipe).ReadLineAsync();
            if (!answer.Wait(timeoutMilliseconds) || answer.Result is null)
            {
                return AutomationCommandResult.Error("Could not contact AirClip: no answer from the running copy.");
            }

            // The answer already carries its "OK " or "ERR " prefix.
            return new AutomationCommandResult(answer.Result.StartsWith("OK ", StringComparison.Ordinal), answer.Result);
        }
        catch (Exception ex)
        {
            return AutomationCommandResult.Error("Could not contact AirClip: " + ex.Message);
        }
    }

    private void Listen()
    {
        try
        {
            // One pipe serves the connections in turn. Disconnecting keeps the name listening,
            // where closing the pipe would drop a command sent right after the previous one.
            using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1);
            while (!_disposed)
            {
                try
                {
                    pipe.WaitForConnection();
                    if (_disposed)
                    {
                        return;
                    }

                    try
                    {
                        var command = AutomationCommandParser.FromPipeText(new StreamReader(pipe).ReadLine() ?? "");
                        var result = Execute(command);
                        _logger.Info($"Automation command {command}: {result.Message}");
                        new StreamWriter(pipe) { AutoFlush = true }.WriteLine(result.Message);
                    }
                    finally
                    {
                        pipe.Disconnect();
                    }
                }
                catch (Exception ex) when (ex is IOException or InvalidOperationException)
                {
                    _logger.Warn("Automation command connection failed: " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Automation command server stopped.", ex);
        }
    }

    private AutomationCommandResult Execute(AutomationCommand command)
    {
        AutomationCommandResult? result = null;
        void Run(object? _)
        {
            try
            {
                result = _handler(command);
            }
            catch (Exception ex)
            {
                result = AutomationCommandResult.Error(ex.Message);
            }
        }

        if (_context is null)
        {
            Run(null);
        }
        else
        {
            _context.Send(Run, null);
        }

        // Run has set it on either path.
        return result!;
    }

    /// <summary>
    /// A blocked WaitForConnection does not end on every platform when its pipe is closed, so the
    /// listener is woken by one last connection of its own, which it drops once it sees _disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_thread is { IsAlive: true })
        {
            try
            {
                using var wake = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
                wake.Connect(200);
            }
            catch (Exception)
            {
                // The listener may be busy with a command or already gone; it ends on its own.
            }

            _thread.Join(500);
        }
    }
}
