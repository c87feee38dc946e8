namespace System;

/// <summary>
/// Environment.ProcessPath for net48, in place of Polyfill's, which under Mono names the runtime
/// binary: the entry assembly is AirClip.exe, the same file as the process on Windows.
/// </summary>
internal static class EnvironmentProcessPath
{
    extension(Environment)
    {
        public static string? ProcessPath => (Reflection.Assembly.GetEntryAssembly() ?? typeof(EnvironmentProcessPath).Assembly).Location;
    }
}
