/*
 * Decides where data lives: beside the executable when a probe write there succeeds (portable
 * mode), otherwise in an AirClip folder under local application data. It also places the log file
 * and appends startup errors.
 */
namespace AirClip.Utils;

internal static class AppPathsResolver
{
    public static AppPaths Resolve()
    {
        var executableDirectory = GetExecutableDirectory();
        var fallbackDataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AirClip");

        var portableConfigPath = Path.Combine(executableDirectory, "AirClip.ini");
        var portableWritable = IsDirectoryWritable(executableDirectory);
        var dataDirectory = portableWritable ? executableDirectory : fallbackDataDirectory;
        Directory.CreateDirectory(dataDirectory);

        // A config already beside the executable wins even when that directory is read-only;
        // otherwise the data directory holds it.
        var configPath = File.Exists(portableConfigPath) || portableWritable
            ? portableConfigPath
            : Path.Combine(dataDirectory, "AirClip.ini");

        return new AppPaths(
            executableDirectory,
            dataDirectory,
            configPath,
            Path.Combine(dataDirectory, "AirClip.startup.log"));
    }

    /// <summary>
    /// Expands environment variables first and returns a rooted result as given. A relative path
    /// goes beside the executable, or into the data directory when that is not writable; for
    /// example, logs/airclip.log in a read-only install lands under DataDirectory.
    /// </summary>
    public static string ResolveLogPath(AppPaths paths, string configuredLogFile)
    {
        var expanded = Environment.ExpandEnvironmentVariables(configuredLogFile);
        if (Path.IsPathRooted(expanded))
        {
            return expanded;
        }

        var exeRelative = Path.Combine(paths.ExecutableDirectory, expanded);
        if (!IsDirectoryWritable(paths.ExecutableDirectory))
        {
            return Path.Combine(paths.DataDirectory, expanded);
        }

        return exeRelative;
    }

    public static void AppendStartupLog(AppPaths paths, string message, Exception? exception = null)
    {
        Directory.CreateDirectory(paths.DataDirectory);
        // Appends with shared read/write access, so the file can be open elsewhere while this
        // entry is written.
        using var stream = new FileStream(paths.StartupLogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        using var writer = new StreamWriter(stream);
        writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}");
        if (exception is not null)
        {
            writer.WriteLine(exception);
        }
    }

    private static string GetExecutableDirectory()
    {
        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath))
        {
            var processDirectory = Path.GetDirectoryName(processPath);
            if (!string.IsNullOrWhiteSpace(processDirectory))
            {
                return processDirectory;
            }
        }

        // Used when ProcessPath is null or has no directory part.
        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// Creates the directory, then writes and deletes a uniquely named empty file. Any exception
    /// counts as not writable.
    /// </summary>
    private static bool IsDirectoryWritable(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var probe = Path.Combine(directory, $".airclip-write-test-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
