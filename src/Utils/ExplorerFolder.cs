/*
 * Shows a folder to the user by first looking for an open Explorer window already at that folder
 * and, if one is found, restoring it and bringing it to the front. The window search uses
 * late-bound COM calls on Shell.Application. Any failure along the way, including a platform
 * without that ProgID, counts as "not found". In that case the folder is opened through the shell
 * instead, with an xdg-open fallback on Unix.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace AirClip.Utils;

internal static class ExplorerFolder
{
    /// <summary>
    /// ShowWindow command that restores a minimized or maximized window to its normal size.
    /// </summary>
    private const int SwRestore = 9;

    public static void Show(string folderPath)
    {
        // Creating the folder first means both the window search and the shell open have a real
        // target; nothing happens if it already exists.
        Directory.CreateDirectory(folderPath);

        if (TryActivateExistingWindow(folderPath))
        {
            return;
        }

        Open(folderPath);
    }

    /// <summary>
    /// Opens a folder, file or URL with the shell. Mono's shell execute finds xdg-open but then gives
    /// up on any target that is not itself a program, so on Unix the target goes to xdg-open
    /// directly, with the backslashes of Windows-style paths turned into slashes.
    /// </summary>
    public static void Open(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = target,
                UseShellExecute = true
            });
        }
        catch (System.ComponentModel.Win32Exception) when (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            // The quotes keep a path containing spaces as a single argument; on non-Unix platforms
            // the exception filter does not match and the Win32Exception propagates.
            Process.Start("xdg-open", $"\"{target.Replace('\\', '/')}\"");
        }
    }

    private static bool TryActivateExistingWindow(string folderPath)
    {
        try
        {
            // Normalized the same way as paths read from windows, so "C:\\Rec\\" and "C:\\Rec"
            // compare equal.
            var target = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Returns null when the ProgID is not registered, which sends Show to the Open
            // fallback.
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType is null)
            {
                return false;
            }

            var shell = Activator.CreateInstance(shellType);
            if (shell is null)
            {
                return false;
            }

            try
            {
                var windows = shellType.InvokeMember("Windows", BindingFlags.InvokeMethod, null, shell, null);
                if (windows is null)
                {
                    return false;
                }

                // Only the first window whose path matches and has a usable handle is activated.
                foreach (var window in (System.Collections.IEnumerable)windows)
                {
                    // Windows with no readable folder path are skipped rather than failing the
                    // whole search.
                    if (!TryGetExplorerPath(window, out var windowPath))
                    {
                        continue;
                    }

                    if (!PathsMatch(target, windowPath) || !TryGetWindowHandle(window, out var handle))
                    {
                        continue;
                    }

                    ShowWindow(handle, SwRestore);
                    SetForegroundWindow(handle);
                    return true;
                }
            }
            finally
            {
                // Releases the shell object on every exit path, including the early returns inside
                // the loop.
                if (Marshal.IsComObject(shell))
                {
                    Marshal.FinalReleaseComObject(shell);
                }
            }
        }
        catch
        {
            // Any COM or reflection failure is treated as "no window", so Show falls back to
            // opening the folder.
            return false;
        }

        return false;
    }

    private static bool TryGetExplorerPath(object window, out string path)
    {
        path = "";
        try
        {
            // Walks Document.Folder.Self.Path; the null-conditional calls make a missing link
            // anywhere in the chain produce a null result, which is rejected below.
            var document = window.GetType().InvokeMember("Document", BindingFlags.GetProperty, null, window, null);
            var folder = document?.GetType().InvokeMember("Folder", BindingFlags.GetProperty, null, document, null);
            var self = folder?.GetType().InvokeMember("Self", BindingFlags.GetProperty, null, folder, null);
            var result = self?.GetType().InvokeMember("Path", BindingFlags.GetProperty, null, self, null) as string;
            if (string.IsNullOrWhiteSpace(result))
            {
                return false;
            }

            path = Path.GetFullPath(result).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryGetWindowHandle(object window, out nint handle)
    {
        handle = IntPtr.Zero;
        try
        {
            var hwnd = window.GetType().InvokeMember("HWND", BindingFlags.GetProperty, null, window, null);
            // The boxed HWND may arrive as int or long; any other type, or zero, counts as no
            // handle.
            if (hwnd is int intHandle && intHandle != 0)
            {
                handle = new IntPtr(intHandle);
                return true;
            }

            if (hwnd is long longHandle && longHandle != 0)
            {
                handle = new IntPtr(longHandle);
                return true;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    private static bool PathsMatch(string left, string right)
    {
        // Ordinal, case-insensitive comparison, so paths that differ only in letter case are
        // treated as the same folder.
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);
}
