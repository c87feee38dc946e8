/*
 * Finds license files, verifies and validates them, and keeps the result as the status that
 * Refresh replaces and Status exposes. The constructor calls Refresh, so a status is loaded as
 * soon as the object exists. LoadStatus tries the candidate paths in order and stops at the first
 * one that verifies and grants Pro; otherwise it reports the last failure. Validate checks the
 * product, the feature list and the expiry. Install copies a file into the data directory and
 * reloads. The static helpers do not depend on the loaded license.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using AirClip.Logging;
using AirClip.Utils;
using Microsoft.Win32;

namespace AirClip.Licensing;

internal sealed class LicenseManager
{
    public const string LicenseFileName = "license.json";

    private readonly AppPaths _paths;
    private readonly AppLogger _logger;
    /// <summary>
    /// Stays Free until the first Refresh replaces it.
    /// </summary>
    private LicenseStatus _status = LicenseStatus.Free();

    public LicenseManager(AppPaths paths, AppLogger logger)
    {
        _paths = paths;
        _logger = logger;
        Refresh();
    }

    public LicenseStatus Status => _status;

    public string DataLicensePath => Path.Combine(_paths.DataDirectory, LicenseFileName);

    public void Refresh()
    {
        _status = LoadStatus();
        _logger.Info($"License status: {_status.Edition}. {_status.Message}");
    }

    public LicenseStatus Install(string sourcePath)
    {
        Directory.CreateDirectory(_paths.DataDirectory);
        // Overwrites any license already in the data directory. Because the executable-directory
        // files are checked first, a valid Pro license there still wins after an install.
        File.Copy(sourcePath, DataLicensePath, overwrite: true);
        Refresh();
        return _status;
    }

    public static string MachineId()
    {
        var user = Environment.UserName;
        var machine = Environment.MachineName;
        var machineGuid = TryReadMachineGuid();
        var bytes = System.Text.Encoding.UTF8.GetBytes($"{machine}|{user}|{machineGuid}");
        // Takes the SHA-256 of machine name, user name and registry GUID, hex-encodes it and keeps
        // the first 16 hex characters (64 bits). If the GUID can't be read, an empty string is
        // hashed in its place.
        return Convert.ToHexString(SHA256.HashData(bytes))[..16];
    }

    public static void OpenUri(Uri uri)
    {
        ExplorerFolder.Open(uri.ToString());
    }

    public static void ShowFileInExplorer(string path)
    {
        // The path is quoted so spaces survive, and /select opens the containing folder with the
        // file highlighted.
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"/select,\"{path}\"",
            UseShellExecute = true
        });
    }

    private LicenseStatus LoadStatus()
    {
        var candidates = FindLicenseFiles().ToList();
        if (candidates.Count == 0)
        {
            return LicenseStatus.Free("No license file found. Import a license from Help to unlock Pro.");
        }

        // Only the most recent failure is kept, so the message it returns names the last candidate
        // tried.
        LicenseStatus? lastInvalid = null;
        foreach (var path in candidates)
        {
            try
            {
                var json = File.ReadAllText(path);
                var license = LicenseVerifier.Load(json);
                if (license is null)
                {
                    lastInvalid = LicenseStatus.Free($"License file invalid or signature mismatch: {path}");
                    continue;
                }

                var validated = Validate(license);
                if (validated.IsPro)
                {
                    // A Pro result returns at once, so later candidates are never read.
                    return validated with { Message = $"Pro license loaded from {path}" };
                }

                lastInvalid = validated with { Message = $"{validated.Message} File: {path}" };
            }
            catch (Exception ex)
            {
                _logger.Warn($"License load failed for {path}: {ex.Message}");
                // A read or parse exception marks only this file as failed, and the search goes
                // on.
                lastInvalid = LicenseStatus.Free($"License load failed: {ex.Message}");
            }
        }

        return lastInvalid ?? LicenseStatus.Free("No valid license file found.");
    }

    private static LicenseStatus Validate(AirClipLicense license)
    {
        if (!license.ProductSku.StartsWith("airclip_", StringComparison.OrdinalIgnoreCase))
        {
            return LicenseStatus.Free("License is for a different product.");
        }

        if (!license.Features.Contains("pro", StringComparer.OrdinalIgnoreCase))
        {
            return LicenseStatus.Free("License does not grant AirClip Pro.");
        }

        // ExpiresAt is taken as UTC whatever its Kind, and null means no expiry. An expiry equal
        // to the current instant already counts as expired.
        var expiresAt = license.ExpiresAt is { } expiresUtc ? new DateTimeOffset(expiresUtc, TimeSpan.Zero) : (DateTimeOffset?)null;
        if (expiresAt.HasValue && expiresAt.Value <= DateTimeOffset.UtcNow)
        {
            return LicenseStatus.Free($"License expired on {expiresAt.Value:yyyy-MM-dd}.");
        }

        return new LicenseStatus(
            IsPro: true,
            Edition: "Pro",
            Licensee: license.CustomerEmail,
            LicenseeEmail: license.CustomerEmail,
            LicenseId: license.LicenseId,
            ExpiresAtUtc: expiresAt,
            Message: "Pro license active."
        );
    }

    private IEnumerable<string> FindLicenseFiles()
    {
        var candidates = new[]
        {
            Path.Combine(_paths.ExecutableDirectory, LicenseFileName),
            Path.Combine(_paths.ExecutableDirectory, "airclip-license.json"),
            DataLicensePath,
            Path.Combine(_paths.DataDirectory, "airclip-license.json")
        };

        // Paths that differ only in case collapse into one. Only files that exist are kept, in the
        // listed order.
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists);
    }

    private static string TryReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or value, or any registry error, yields an empty string.
            return key?.GetValue("MachineGuid")?.ToString() ?? "";
        }
        catch
        {
            return "";
        }
    }
}
