// Stands in for Windows' audio endpoint API (MMDevice API and audio sessions, NAudio.CoreAudioApi):
// endpoints are folders under $AIRCLIP_AUDIO_DEVICES/render/<name>/ and capture/<name>/.
using System.Runtime.InteropServices;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Render, Capture, All }

public enum Role { Console, Multimedia, Communications }

[Flags]
public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

public enum AudioClientShareMode { Shared, Exclusive }

/// <summary>One endpoint folder; the folder name is the FriendlyName.</summary>
public class MMDevice : IDisposable
{
    internal MMDevice(string folder, DataFlow flow)
    {
        Folder = folder;
        DataFlow = flow;
    }

    internal string Folder { get; }

    internal DataFlow DataFlow { get; }

    public string FriendlyName => Path.GetFileName(Folder);

    public AudioSessionManager AudioSessionManager => new(DataFlow == DataFlow.Render ? Folder : null);

    public void Dispose() { }
}

public class MMDeviceCollection : IEnumerable<MMDevice>
{
    private readonly List<MMDevice> _devices;

    internal MMDeviceCollection(List<MMDevice> devices) => _devices = devices;

    public IEnumerator<MMDevice> GetEnumerator() => _devices.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class MMDeviceEnumerator : IDisposable
{
    /// <summary>Every endpoint folder is active; no variable or no folder means no endpoints.</summary>
    public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
    {
        var devices = new List<MMDevice>();
        if ((dwStateMask & DeviceState.Active) != 0)
        {
            if (dataFlow != DataFlow.Capture) devices.AddRange(List(DataFlow.Render));
            if (dataFlow != DataFlow.Render) devices.AddRange(List(DataFlow.Capture));
        }
        return new MMDeviceCollection(devices);
    }

    /// <summary>The folder holding a file named "default", else the first by name; Windows'
    /// E_NOTFOUND when the flow has no endpoint.</summary>
    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
    {
        var devices = List(dataFlow);
        return devices.FirstOrDefault(d => File.Exists(Path.Combine(d.Folder, "default")))
            ?? devices.FirstOrDefault()
            ?? throw new COMException("Element not found.", unchecked((int)0x80070490));
    }

    public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role) => List(dataFlow).Count > 0;

    public void Dispose() { }

    private static List<MMDevice> List(DataFlow flow)
    {
        var root = Environment.GetEnvironmentVariable("AIRCLIP_AUDIO_DEVICES");
        var folder = string.IsNullOrEmpty(root) ? "" : Path.Combine(root, flow == DataFlow.Render ? "render" : "capture");
        return folder.Length == 0 || !Directory.Exists(folder)
            ? []
            : Directory.GetDirectories(folder).OrderBy(f => f, StringComparer.Ordinal).Select(f => new MMDevice(f, flow)).ToList();
    }
}

/// <summary>A render endpoint holds one session, its system-sounds session; capture endpoints none.</summary>
public class AudioSessionManager
{
    private readonly string? _renderFolder;

    internal AudioSessionManager(string? renderFolder) => _renderFolder = renderFolder;

    public SessionCollection Sessions => new(_renderFolder);
}

public class SessionCollection
{
    private readonly string? _renderFolder;

    internal SessionCollection(string? renderFolder) => _renderFolder = renderFolder;

    public int Count => _renderFolder is null ? 0 : 1;

    public AudioSessionControl this[int index] =>
        _renderFolder is not null && index == 0 ? new(_renderFolder) : throw new ArgumentOutOfRangeException(nameof(index));
}

public class AudioSessionControl
{
    private readonly string _renderFolder;

    internal AudioSessionControl(string renderFolder) => _renderFolder = renderFolder;

    public bool IsSystemSoundsSession => true;

    public SimpleAudioVolume SimpleAudioVolume => new(_renderFolder);
}

/// <summary>The volume lives in memory per endpoint for the life of the process, starting at 1.</summary>
public class SimpleAudioVolume
{
    private static readonly Dictionary<string, float> Volumes = new(StringComparer.Ordinal);
    private readonly string _key;

    internal SimpleAudioVolume(string key) => _key = key;

    public float Volume
    {
        get { lock (Volumes) return Volumes.TryGetValue(_key, out var v) ? v : 1f; }
        set { lock (Volumes) Volumes[_key] = value; }
    }
}
