/*
 * The entry point enforces one instance per session with a named mutex. A second launch forwards
 * its command-line automation command to the running instance or shows a notice. The first
 * instance loads config, prunes the logs, creates the logger and licence manager, then runs the
 * tray context until it exits.
 */
namespace AirClip;

using System.Windows.Forms;
using AirClip.Config;
using AirClip.Automation;
using AirClip.Licensing;
using AirClip.Logging;
using AirClip.Utils;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var paths = AppPathsResolver.Resolve();
        var startupCommand = AutomationCommandParser.Parse(args);
        // The Local\ prefix scopes the mutex to the current session, and holding it for all of
        // Main keeps later launches on the second-instance path.
        using var mutex = new Mutex(true, @"Local\AirClip", out var createdNew);
        if (!createdNew)
        {
            if (startupCommand != AutomationCommand.None)
            {
                var result = AutomationCommandServer.Send(startupCommand, 2500);
                if (!result.Success)
                {
                    MessageBox.Show(result.Message, "AirClip", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Exit codes are 0 on success, 2 when the running instance could not be
                    // reached (judged from the message text) and 1 for any other failure.
                    return result.Message.Contains("Could not contact", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
                }

                return 0;
            }

            MessageBox.Show(
                "AirClip is already running. Check the system tray overflow area.",
                "AirClip",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return 0;
        }

        try
        {
            ApplicationConfiguration.Initialize();
            // Config is read before the logger exists because the log path and retention days come
            // from it, and pruning runs before the new logger opens the file.
            var fileConfig = IniConfigLoader.LoadOrCreate(paths.ConfigPath);
            var logPath = AppPathsResolver.ResolveLogPath(paths, fileConfig.App.LogFile);
            LogPruner.Prune(logPath, fileConfig.App.LogRetentionDays);
            var logger = new AppLogger(logPath);
            var licenseManager = new LicenseManager(paths, logger);
            // Uses the informational version if present, then the assembly version, then Unknown.
            var version = typeof(Program).Assembly
                .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), inherit: false)
                .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()?.InformationalVersion
                ?? typeof(Program).Assembly.GetName().Version?.ToString()
                ?? "Unknown";
            logger.Info("AirClip start v" + version);
            logger.Info("Executable directory: " + paths.ExecutableDirectory);
            logger.Info("Data directory: " + paths.DataDirectory);
            logger.Info("Loaded config: " + paths.ConfigPath);
            logger.Info($"Log retention: {fileConfig.App.LogRetentionDays} days");

            // Application.Run blocks until the context calls ExitThread, and the using then
            // disposes the context.
            using var context = new AirClipAppContext(fileConfig, paths.ConfigPath, logger, licenseManager, startupCommand);
            Application.Run(context);
            return 0;
        }
        catch (Exception ex)
        {
            // Written straight to the startup log because the logger may not have been created
            // yet.
            AppPathsResolver.AppendStartupLog(paths, "Fatal startup error.", ex);
            MessageBox.Show(
                "AirClip could not start.\n\n" + ex.Message + "\n\nStartup log:\n" + paths.StartupLogPath,
                "AirClip",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }
}
