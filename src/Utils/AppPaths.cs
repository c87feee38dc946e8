/*
 * Groups the executable, data, config and startup-log locations found at startup.
 */
namespace AirClip.Utils;

internal sealed record AppPaths(
    string ExecutableDirectory,
    string DataDirectory,
    string ConfigPath,
    string StartupLogPath);
