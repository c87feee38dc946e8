using System.Globalization;
using AirClip.Licensing;
using AirClip.Logging;
using AirClip.Utils;

// WinForms under Mono and the process-wide endpoint folder setting are not shared safely between tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AirClip.Tests;

/// <summary>
/// A temporary folder holding the program's files as the start lays them out: AirClip.ini, the
/// log and a licence manager over the folder, with no licence in it (the free edition).
/// </summary>
internal sealed class TestFolder : IDisposable
{
    public TestFolder()
    {
        Directory.CreateDirectory(Path);
        Logger = new AppLogger(System.IO.Path.Combine(Path, "AirClip.log"));
    }

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "airclip-test-" + Guid.NewGuid().ToString("N"));

    public string ConfigPath => System.IO.Path.Combine(Path, "AirClip.ini");

    public AppLogger Logger { get; }

    public AppPaths Paths => new(Path, Path, ConfigPath, System.IO.Path.Combine(Path, "AirClip.startup.log"));

    public LicenseManager FreeLicense() => new(Paths, Logger);

    public string Write(string name, string text)
    {
        var path = System.IO.Path.Combine(Path, name);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        Logger.Dispose();
        try
        {
            Directory.Delete(Path, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>
/// Runs the thread under German number rules until disposed: "." separates thousands and ","
/// marks decimals.
/// </summary>
internal sealed class GermanCulture : IDisposable
{
    private readonly CultureInfo _previous = CultureInfo.CurrentCulture;

    public GermanCulture() => CultureInfo.CurrentCulture = new CultureInfo("de-DE");

    public void Dispose() => CultureInfo.CurrentCulture = _previous;
}
