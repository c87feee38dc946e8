/*
 * Lets the user pick an active audio playback endpoint from a modal list and returns the chosen
 * value string, or null when the dialog is cancelled or no endpoint exists. The two static entry
 * points read endpoint friendly names through NAudio and turn them into DeviceChoice entries. The
 * monitor picker drops names that look like virtual cable inputs unless that would leave nothing.
 * The loopback picker keeps and tags them and puts a "Default" choice first. The constructor fills
 * the list and a display-to-value map and preselects the earlier choice, and SelectedDevice maps
 * the highlighted text back after ShowDialog returns.
 */
using NAudio.CoreAudioApi;
using System.Drawing;
using System.Windows.Forms;

namespace AirClip.Tray;

internal sealed class PlaybackDeviceDialog : Form
{
    private readonly ListBox _deviceList = new();
    /// <summary>
    /// Keys are display names compared case-insensitively, so a later choice with the same name
    /// overwrites the earlier value while both rows stay in the list.
    /// </summary>
    private readonly Dictionary<string, string> _deviceValues = new(StringComparer.OrdinalIgnoreCase);

    private PlaybackDeviceDialog(IReadOnlyList<DeviceChoice> devices, string? selectedDevice, string title, string prompt)
    {
        Text = title;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        ClientSize = new Size(520, 300);

        var promptLabel = new Label
        {
            Text = prompt,
            AutoSize = false,
            Location = new Point(14, 14),
            Size = new Size(492, 36)
        };

        _deviceList.Location = new Point(14, 56);
        _deviceList.Size = new Size(492, 174);
        _deviceList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _deviceList.IntegralHeight = false;
        foreach (var device in devices)
        {
            _deviceList.Items.Add(device.DisplayName);
            _deviceValues[device.DisplayName] = device.Value;
        }

        if (!string.IsNullOrWhiteSpace(selectedDevice))
        {
            // The index found in devices is valid for the list box because items were added in the
            // same order; for example, a stored "Default" matches loopback choice 0.
            var selectedIndex = devices.ToList().FindIndex(device => IsSelectedDevice(device, selectedDevice));
            if (selectedIndex >= 0)
                _deviceList.SelectedIndex = selectedIndex;
        }

        // Falling back to the first row means OK returns a value whenever the list is not empty.
        if (_deviceList.SelectedIndex < 0 && _deviceList.Items.Count > 0)
            _deviceList.SelectedIndex = 0;

        var okButton = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            Location = new Point(344, 248),
            Size = new Size(78, 30)
        };

        var cancelButton = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            Location = new Point(428, 248),
            Size = new Size(78, 30)
        };

        // Enter and Escape trigger these buttons, and their DialogResult closes the modal dialog
        // with that result.
        AcceptButton = okButton;
        CancelButton = cancelButton;

        Controls.Add(promptLabel);
        Controls.Add(_deviceList);
        Controls.Add(okButton);
        Controls.Add(cancelButton);
    }

    /// <summary>
    /// Reading this after ShowDialog yields null when no row is highlighted.
    /// </summary>
    public string? SelectedDevice => _deviceList.SelectedItem as string is { } selectedItem && _deviceValues.TryGetValue(selectedItem, out var value) ? value : null;

    public static string? SelectMonitorDevice(string? selectedDevice, string title)
    {
        // For monitoring, the display name and the returned value are the same friendly name.
        var choices = GetPlaybackDevices(includeVirtualCable: false)
            .Select(device => new DeviceChoice(device, device))
            .ToList();

        if (choices.Count == 0)
        {
            MessageBox.Show(
                "No active playback devices were found.",
                "AirClip",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return null;
        }

        using var dialog = new PlaybackDeviceDialog(
            choices,
            selectedDevice,
            title,
            "Select the speakers or headphones AirClip should monitor to:");

        return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedDevice : null;
    }

    public static string? SelectLoopbackDevice(string? selectedDevice, string title)
    {
        var devices = GetPlaybackDevices(includeVirtualCable: true);
        if (devices.Count == 0)
        {
            MessageBox.Show(
                "No active playback devices were found.",
                "AirClip",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return null;
        }

        // Placing "Default" at index 0 makes it the preselected fallback when no earlier device
        // matches.
        var choices = new List<DeviceChoice>
        {
            new("Default Playback Device", "Default")
        };
        choices.AddRange(devices.Select(device => new DeviceChoice(BuildLoopbackDisplayName(device), device)));

        using var dialog = new PlaybackDeviceDialog(
            choices,
            selectedDevice,
            title,
            "Choose what AirClip should record. Use Default Playback Device for normal record-what-you-hear mode.");

        return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedDevice : null;
    }

    private static IReadOnlyList<string> GetPlaybackDevices(bool includeVirtualCable)
    {
        // ToList runs the lazy Select while the enumerator is still alive, before the using block
        // disposes it.
        using var enumerator = new MMDeviceEnumerator();
        var devices = enumerator
            .EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
            .Select(device =>
            {
                // Each endpoint holds a native reference, released once its name is read.
                using (device)
                {
                    return device.FriendlyName;
                }
            })
            .ToList();

        if (includeVirtualCable)
            return devices;

        var filtered = devices.Where(device => !IsLikelyVirtualCablePlayback(device)).ToList();
        // If every name looks like a virtual cable, the unfiltered list is returned, so filtering
        // alone never empties the monitor choices.
        return filtered.Count > 0 ? filtered : devices;
    }

    private static bool IsLikelyVirtualCablePlayback(string friendlyName)
    {
        // Matching is by case-insensitive substring, so any name containing "CABLE Input" also
        // matches the shorter "CABLE In" test.
        return friendlyName.Contains("CABLE Input", StringComparison.OrdinalIgnoreCase)
            || friendlyName.Contains("CABLE In", StringComparison.OrdinalIgnoreCase)
            || friendlyName.Contains("VB-Audio Virtual Cable", StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildLoopbackDisplayName(string friendlyName)
    {
        // Only names flagged as virtual cable get the suffix, and the returned value stays the
        // plain friendly name.
        return IsLikelyVirtualCablePlayback(friendlyName)
            ? $"{friendlyName} (advanced VB-CABLE)"
            : friendlyName;
    }

    private static bool IsSelectedDevice(DeviceChoice device, string selectedDevice)
    {
        // Matching on either field lets a previously saved value or a saved display label
        // preselect the row.
        return device.Value.Equals(selectedDevice, StringComparison.OrdinalIgnoreCase)
            || device.DisplayName.Equals(selectedDevice, StringComparison.OrdinalIgnoreCase);
    }

    private sealed record DeviceChoice(string DisplayName, string Value);
}
