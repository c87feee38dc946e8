/*
 * Lays out one row per setting, top to bottom, through AddText, AddCheck and AddRow, so the order
 * of calls in the constructor is the order on screen. Without a Pro licence the Pro-only controls
 * are disabled and labelled " (Pro)", and MP3 qualities cannot be kept selected. Save collects
 * every value into one list, skips the Pro-only keys outside Pro, writes the list to the ini in
 * one call and closes. Running Config only displays the runtime snapshot it was given; Cancel
 * closes without writing.
 */
using AirClip.Config;
using AirClip.Licensing;
using System.Drawing;
using System.Windows.Forms;
using static AirClip.Config.IniConfigLoader;

namespace AirClip.Tray;

/// <summary>
/// Edits the user-facing settings and saves them to the ini file; it applies nothing itself, since
/// the running program's config watcher reloads the saved file.
/// </summary>
internal sealed class SettingsDialog : Form
{
    /// <summary>
    /// Read only by Save, which compares the chosen quality with this config's RecordingQuality.
    /// </summary>
    private readonly AppConfig _config;
    /// <summary>
    /// Used only to build the Running Config text.
    /// </summary>
    private readonly RuntimeSettingsSnapshot _runtime;
    private readonly string _configPath;
    /// <summary>
    /// Decides which controls are enabled, which labels get " (Pro)", and which keys Save writes.
    /// </summary>
    private readonly bool _pro;
    /// <summary>
    /// Only the VB-CABLE button is kept as a field; Loopback is its complement, so Save reads the
    /// mode from this one alone.
    /// </summary>
    private readonly RadioButton _vbCable;
    private readonly TextBox _loopbackDevice, _captureDevice, _monitorDevice, _microphoneDevice, _outputFolder, _prefix, _fileNamePattern;
    private readonly CheckBox _enableMonitor, _suppressSystemSounds, _includeMicrophone, _openFolder, _showNotifications;
    private readonly NumericUpDown _microphoneGain;
    private readonly ComboBox _quality = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Top of the next row; each AddRow call moves it down by 30.
    /// </summary>
    private int _y = 14;

    public SettingsDialog(AppConfig config, RuntimeSettingsSnapshot runtime, string configPath, FeatureAvailability features)
    {
        _config = config;
        _runtime = runtime;
        _configPath = configPath;
        // Mirrors LicensedConfig.Apply, which downgrades exactly these choices for the free edition.
        _pro = features.Status.IsPro;

        Text = "AirClip Settings";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        ShowInTaskbar = true;
        ClientSize = new Size(540, 514);

        // Both radio buttons have the form as parent, so they exclude each other; any mode other
        // than Loopback checks VB-CABLE.
        var loopback = new RadioButton { Text = "Loopback", Checked = config.Audio.CaptureMode == CaptureMode.Loopback, Location = new Point(190, _y), AutoSize = true };
        _vbCable = new RadioButton { Text = ProText("VB-CABLE"), Checked = !loopback.Checked, Enabled = _pro, Location = new Point(300, _y), AutoSize = true };
        Controls.Add(loopback);
        Controls.Add(_vbCable);
        // Adds only the label beside the radio buttons, which already sit at this _y, and moves _y
        // past their row.
        AddRow("Capture mode:", null);
        _loopbackDevice = AddText("Loopback device:", config.Audio.LoopbackDevice, "Choose…", text => PlaybackDeviceDialog.SelectLoopbackDevice(text, "Loopback Device"));
        _captureDevice = AddText("Capture device:", config.Audio.CaptureDevice);
        _monitorDevice = AddText("Monitor device:", config.Audio.MonitorDevice, "Choose…", text => PlaybackDeviceDialog.SelectMonitorDevice(text, "Monitor Device"));
        _enableMonitor = AddCheck(ProText("Monitor on"), config.Audio.EnableMonitor, _pro);
        _suppressSystemSounds = AddCheck("Suppress system sounds while recording", config.Audio.SuppressSystemSoundsWhileRecording);
        _includeMicrophone = AddCheck(ProText("Include microphone"), config.Microphone.IncludeMicrophone, _pro);
        _microphoneDevice = AddText("Microphone device:", config.Microphone.MicrophoneDevice);
        // Minimum and Maximum come before Value in the initializer, so the value is set within the
        // -24 to 24 range, the same range as the mini deck's voice slider.
        _microphoneGain = new NumericUpDown { Minimum = -24, Maximum = 24, DecimalPlaces = 1, Increment = 0.5m, Value = (decimal)config.Microphone.MicrophoneGainDb };
        AddRow("Microphone gain (dB):", _microphoneGain);
        _outputFolder = AddText("Output folder:", config.Recording.OutputFolder, "Browse…", BrowseFolder);

        // Items follow the order of RecordingQualityPresets.All, so a combo index maps straight
        // back to a preset.
        foreach (var preset in RecordingQualityPresets.All)
            _quality.Items.Add(IsMp3(preset.Quality) ? ProText(preset.DisplayName) : preset.DisplayName);
        // lastQuality starts at the configured preset's index and is the choice the handler
        // returns to.
        var lastQuality = _quality.SelectedIndex = RecordingQualityPresets.All.ToList().IndexOf(RecordingQualityPresets.Get(config.Recording.RecordingQuality));
        // A combo box cannot disable single items, so picking a Pro preset in the free edition
        // snaps back to the previous choice.
        _quality.SelectedIndexChanged += (_, _) =>
        {
            // Setting SelectedIndex here raises the event again. Example: in the free edition with
            // index 4 current, picking an MP3 at index 1 sets the index back to 4; the nested call
            // passes the check and stores 4, then the outer call stores 4 too.
            if (!_pro && IsMp3(SelectedQuality))
                _quality.SelectedIndex = lastQuality;
            lastQuality = _quality.SelectedIndex;
        };
        AddRow("Recording quality:", _quality);
        _prefix = AddText("Prefix:", config.Recording.Prefix);
        _fileNamePattern = AddText("File name pattern:", config.Recording.FileNamePattern);
        _openFolder = AddCheck("Open folder after save", config.Recording.OpenFolderAfterSave);
        _showNotifications = AddCheck("Show notifications", config.App.ShowNotifications);

        // The buttons sit 10 pixels below the last row, wherever the rows ended.
        var runningConfig = new Button { Text = "Running Config…", Location = new Point(14, _y + 10), Size = new Size(130, 30) };
        runningConfig.Click += (_, _) => ShowRunningConfig();
        var save = new Button { Text = "Save", Location = new Point(364, _y + 10), Size = new Size(78, 30) };
        save.Click += (_, _) => Save();
        var cancel = new Button { Text = "Cancel", Location = new Point(448, _y + 10), Size = new Size(78, 30) };
        cancel.Click += (_, _) => Close();
        // Enter triggers Save and Esc triggers Cancel.
        AcceptButton = save;
        CancelButton = cancel;
        Controls.AddRange([runningConfig, save, cancel]);
    }

    /// <summary>
    /// Reads the preset from the same list the items were added from.
    /// </summary>
    private RecordingQuality SelectedQuality => RecordingQualityPresets.All[_quality.SelectedIndex].Quality;

    /// <summary>
    /// Changes only the label; each caller decides separately whether the control is enabled.
    /// </summary>
    private string ProText(string text) => _pro ? text : $"{text} (Pro)";

    /// <summary>
    /// An MP3 preset is recognised by its file extension, not by its enum name; these are the
    /// presets the free edition cannot keep.
    /// </summary>
    private static bool IsMp3(RecordingQuality quality)
        => RecordingQualityPresets.Get(quality).Extension.Equals("mp3", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Places an optional label in the left column, the control beside it, narrowed when a button
    /// follows on the same row.
    /// </summary>
    private void AddRow(string label, Control? control, Button? button = null)
    {
        // Check boxes pass an empty label, so their own text sits in the control column.
        if (label.Length > 0)
            Controls.Add(new Label { Text = label, Location = new Point(14, _y + 3), AutoSize = true });
        if (control is not null)
        {
            control.Location = new Point(190, _y);
            // Example: 190 + 336 = 526, a 14-pixel margin in the 540-pixel form; 190 + 250 = 440
            // leaves room for the 80-pixel button at 446, which also ends at 526.
            control.Width = button is null ? 336 : 250;
            Controls.Add(control);
        }
        if (button is not null)
        {
            button.Location = new Point(446, _y - 1);
            Controls.Add(button);
        }
        // Every call moves down by 30, label-only rows included.
        _y += 30;
    }

    /// <summary>
    /// A picker fills the text box beside its button; null (cancelled) leaves the text unchanged.
    /// </summary>
    private TextBox AddText(string label, string value, string? buttonText = null, Func<string, string?>? pick = null)
    {
        var textBox = new TextBox { Text = value };
        Button? button = null;
        if (pick is not null)
        {
            button = new Button { Text = buttonText, Size = new Size(80, 26) };
            // The lambda captures this row's text box, so each button fills only its own row.
            button.Click += (_, _) => textBox.Text = pick(textBox.Text) ?? textBox.Text;
        }
        AddRow(label, textBox, button);
        return textBox;
    }

    private CheckBox AddCheck(string text, bool value, bool enabled = true)
    {
        // A disabled check still shows its loaded value, and Save does not write the Pro-only ones
        // outside Pro.
        var checkBox = new CheckBox { Text = text, Checked = value, Enabled = enabled };
        AddRow("", checkBox);
        return checkBox;
    }

    private string? BrowseFolder(string folder)
    {
        // The browser opens at the folder currently typed.
        using var browser = new FolderBrowserDialog { SelectedPath = folder };
        // Cancel returns null, which AddText's button turns into keeping the current text.
        return browser.ShowDialog(this) == DialogResult.OK ? browser.SelectedPath : null;
    }

    private void ShowRunningConfig()
    {
        // Each label gets a colon and is padded to 19 characters; the longest, "Requested
        // monitor:", has 18, so every value is separated from its label by at least one space.
        var lines = new[]
        {
            ("Status", _runtime.Status),
            ("Capture device", _runtime.ActiveCaptureDevice),
            ("Capture format", _runtime.CaptureFormat),
            ("Requested monitor", _runtime.RequestedMonitorDevice),
            ("Monitor device", _runtime.ActiveMonitorDevice),
            ("Microphone device", _runtime.ActiveMicrophoneDevice),
            ("Last RMS", _runtime.LastRmsDb),
            ("Settings path", _configPath)
        }.Select(line => $"{line.Item1 + ":",-19}{line.Item2}");
        using var dialog = new RunningConfigDialog(string.Join(Environment.NewLine, lines));
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// In the free edition the dialog holds the licence-filtered config, so the Pro values are not
    /// written, and the quality only when changed: the stored Pro setting survives for a later
    /// licence.
    /// </summary>
    private void Save()
    {
        static string Bool(bool value) => value ? "1" : "0";
        // Gain is written with InvariantCulture, so the ini holds -3.5 rather than -3,5 under a
        // locale that uses a comma.
        var values = new List<IniValue>
        {
            new("AudioInput", "LoopbackDevice", _loopbackDevice.Text),
            new("AudioInput", "CaptureDevice", _captureDevice.Text),
            new("AudioInput", "MonitorDevice", _monitorDevice.Text),
            new("AudioInput", "SuppressSystemSoundsWhileRecording", Bool(_suppressSystemSounds.Checked)),
            new("Microphone", "MicrophoneDevice", _microphoneDevice.Text),
            new("Microphone", "MicrophoneGainDb", ((double)_microphoneGain.Value).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new("AudioOutput", "OutputFolder", _outputFolder.Text),
            new("AudioOutput", "Prefix", _prefix.Text),
            new("AudioOutput", "FileNamePattern", _fileNamePattern.Text),
            new("AudioOutput", "OpenFolderAfterSave", Bool(_openFolder.Checked)),
            new("App", "ShowNotifications", Bool(_showNotifications.Checked))
        };
        // Only this branch writes CaptureMode, EnableMonitor and IncludeMicrophone.
        if (_pro)
        {
            values.Add(new("AudioInput", "CaptureMode", (_vbCable.Checked ? CaptureMode.VBCable : CaptureMode.Loopback).ToString()));
            values.Add(new("AudioInput", "EnableMonitor", Bool(_enableMonitor.Checked)));
            values.Add(new("Microphone", "IncludeMicrophone", Bool(_includeMicrophone.Checked)));
        }
        // In the free edition, keeping the loaded quality leaves the ini key untouched; switching
        // to another non-MP3 preset writes it.
        if (_pro || SelectedQuality != _config.Recording.RecordingQuality)
            values.Add(new("AudioOutput", "RecordingQuality", SelectedQuality.ToString()));

        // All values go in a single call; if it throws, Close is skipped and the dialog stays
        // open.
        UpdateValues(_configPath, values);
        Close();
    }
}
