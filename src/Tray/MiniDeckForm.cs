using AirClip.Audio;
using AirClip.Config;
using AirClip.Licensing;
using AirClip.Logging;
using System.Drawing;
using System.Windows.Forms;

namespace AirClip.Tray;

/// <summary>
/// Small window with the tray's recording controls, the status, the input level and the
/// microphone's voice level. Position, voice level and mute are held back as pending ini values and
/// written only by FlushPendingState, because every ini write reloads the config and a capture must
/// never be reloaded mid-clip.
/// </summary>
internal sealed class MiniDeckForm : Form
{
    private readonly AudioEngine _engine;
    private readonly FeatureAvailability _features;
    private readonly string _configPath;
    private readonly AppLogger _logger;
    private readonly Button _record, _snapBack, _cue, _oneShot, _auto, _pause, _stop;
    private readonly Label _statusLabel = new() { Location = new Point(10, 140), Size = new Size(390, 20) };
    private readonly Label _levelLabel = new() { Location = new Point(10, 162), Size = new Size(390, 20) };
    private readonly Label _voiceLabel = new() { Location = new Point(10, 190), Size = new Size(130, 20) };
    private readonly TrackBar _voiceLevel = new() { Location = new Point(140, 184), Size = new Size(260, 30), Minimum = -24, Maximum = 24, TickFrequency = 6 };
    private readonly CheckBox _mute = new() { Text = "Mute", Location = new Point(10, 220), Size = new Size(120, 24) };
    /// <summary>ShowAlways, because the deck is opened from the tray and is often not the active window.</summary>
    private readonly ToolTip _toolTip = new() { ShowAlways = true };
    private readonly System.Windows.Forms.Timer _levelTimer = new() { Interval = 250 };
    private readonly Dictionary<(string Section, string Key), string> _pending = new();
    private AppConfig _config;
    /// <summary>
    /// The position last placed or written. Placing and showing the window raise Move events of
    /// their own, so a move is taken as the difference from this position when flushing.
    /// </summary>
    private Point _savedLocation;
    /// <summary>Set while a config is shown, so its values are not recorded as user changes.</summary>
    private bool _applying;

    public MiniDeckForm(AudioEngine engine, AppConfig config, FeatureAvailability features, string configPath, AppLogger logger)
    {
        _engine = engine;
        _config = config;
        _features = features;
        _configPath = configPath;
        _logger = logger;
        Text = "AirClip Mini Deck";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(410, 252);

        // The tray's Record Now and Stop rules decide what these two buttons do.
        _record = AddButton(0, () =>
        {
            if (_engine.Status is AirClipStatus.Recording or AirClipStatus.Paused or AirClipStatus.SnapBackRecording or AirClipStatus.CuePaused)
                _engine.StopRecording();
            else
                _engine.StartRecording();
        });
        _snapBack = AddButton(1, _engine.ToggleSnapBackRecording);
        _cue = AddButton(2, _engine.ToggleCueRecording);
        _oneShot = AddButton(3, _engine.ToggleOneShotMode);
        _auto = AddButton(4, _engine.ToggleAutoMode);
        _pause = AddButton(5, _engine.TogglePauseRecording);
        _stop = AddButton(6, () =>
        {
            if (_engine.AutoModeArmed)
                _engine.ToggleAutoMode();
            else if (_engine.OneShotArmed)
                _engine.ToggleOneShotMode();
            else if (_engine.Status is AirClipStatus.OneShotRecording or AirClipStatus.Recording or AirClipStatus.Paused or AirClipStatus.SnapBackRecording or AirClipStatus.CuePaused)
                _engine.StopRecording();
        });
        _stop.Text = "■  Stop";
        Controls.AddRange(new Control[] { _statusLabel, _levelLabel, _voiceLabel, _voiceLevel, _mute });

        var area = Screen.PrimaryScreen.WorkingArea;
        Location = _savedLocation = config.MiniDeck.Left >= 0 && config.MiniDeck.Top >= 0
            ? new Point(config.MiniDeck.Left, config.MiniDeck.Top)
            : new Point(area.Right - Width - 16, area.Bottom - Height - 16);
        _voiceLevel.ValueChanged += (_, _) =>
        {
            RefreshLevel();
            if (_applying) return;
            _engine.SetMicrophoneGainDb(_voiceLevel.Value);
            Pend("Microphone", "MicrophoneGainDb", _voiceLevel.Value.ToString());
        };
        _mute.CheckedChanged += (_, _) =>
        {
            if (_applying) return;
            _engine.SetMicrophoneMuted(_mute.Checked);
            Pend("Microphone", "Muted", _mute.Checked ? "1" : "0");
        };
        _levelTimer.Tick += (_, _) => RefreshLevel();
        VisibleChanged += (_, _) =>
        {
            _levelTimer.Enabled = Visible;
            RefreshLevel();
        };
        // The close box only hides the deck; the tray owns its lifetime.
        FormClosing += (_, e) =>
        {
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            Hide();
        };
        Disposed += (_, _) =>
        {
            _levelTimer.Dispose();
            _toolTip.Dispose();
        };
        ApplyConfig(config);
        UpdateStatus(engine.Status);
    }

    public void ApplyConfig(AppConfig config)
    {
        _config = config;
        TopMost = config.MiniDeck.TopMost;
        _toolTip.Active = !config.App.DisableMiniDeckToolTips;
        _toolTip.SetToolTip(_record, $"Start or stop a recording ({config.Hotkeys.ToggleRecord})");
        _toolTip.SetToolTip(_snapBack, $"Record starting {config.Recording.SnapBackSeconds} s in the past ({config.Hotkeys.SnapBackRecord})");
        _toolTip.SetToolTip(_cue, $"Arm a paused recording; {config.Hotkeys.TogglePause} starts writing ({config.Hotkeys.CueRecord})");
        _toolTip.SetToolTip(_oneShot, $"Record the next sound until silence ({config.Hotkeys.OneShotRecord})");
        _toolTip.SetToolTip(_auto, $"Record a clip each time sound starts ({config.Hotkeys.ToggleAutoMode})");
        _toolTip.SetToolTip(_pause, $"Pause or resume the recording ({config.Hotkeys.TogglePause})");
        _toolTip.SetToolTip(_stop, "Stop the active mode or recording");
        _applying = true;
        _voiceLevel.Value = (int)Math.Round(config.Microphone.MicrophoneGainDb);
        _mute.Checked = config.Microphone.Muted;
        _applying = false;
    }

    /// <summary>
    /// Same licence and state rules as the tray's mode items: only the active mode stays enabled,
    /// as its own toggle, and unlicensed modes are disabled and marked " (Pro)".
    /// </summary>
    public void UpdateStatus(AirClipStatus status)
    {
        var oneShot = status is AirClipStatus.OneShotWaiting or AirClipStatus.OneShotRecording;
        var auto = status == AirClipStatus.AutoArmed || (status == AirClipStatus.Recording && _engine.AutoRecordingActive);
        var paused = status == AirClipStatus.Paused;
        var cue = _engine.CueRecordingActive;
        var snapBack = status == AirClipStatus.SnapBackRecording || (paused && _engine.SnapBackRecordingActive);
        var manual = (status == AirClipStatus.Recording || paused) && !auto && !oneShot && !snapBack && !cue;
        var any = manual || snapBack || cue || status == AirClipStatus.CuePaused || oneShot || auto;
        SetMode(_record, AirClipFeature.ManualRecording, "●  Record Now", manual ? " (Active)" : "", any);
        SetMode(_snapBack, AirClipFeature.SnapBackRecording, "↺  Snap-Back", snapBack ? " (Active)" : "", any);
        SetMode(_cue, AirClipFeature.CueRecording, "‖  Cue Record", cue ? " (Armed)" : "", any);
        SetMode(_oneShot, AirClipFeature.OneShotRecording, "◎  One-Shot", oneShot ? " (Waiting)" : "", any);
        SetMode(_auto, AirClipFeature.AutoRecording, "∞  Auto", auto ? " (Armed)" : "", any);
        _stop.Enabled = any;
        _pause.Text = status is AirClipStatus.CuePaused or AirClipStatus.Paused ? "▶  Resume" : "‖  Pause / Resume";
        _pause.Enabled = status is AirClipStatus.Recording or AirClipStatus.Paused or AirClipStatus.SnapBackRecording or AirClipStatus.CuePaused
            && !auto && !oneShot;

        var quality = RecordingQualityPresets.Get(_config.Recording.RecordingQuality).DisplayName;
        _statusLabel.Text = status switch
        {
            AirClipStatus.Recording => $"Recording - {quality}",
            AirClipStatus.AutoArmed => "Auto Armed",
            AirClipStatus.OneShotWaiting => "One-Shot Waiting",
            AirClipStatus.OneShotRecording => $"One-Shot Recording - {quality}",
            AirClipStatus.SnapBackRecording => $"Snap-Back Recording - {quality}",
            AirClipStatus.CuePaused => $"Cue Paused - {quality}",
            AirClipStatus.Paused => $"Paused - {quality}",
            AirClipStatus.Error => "Error",
            _ => "Monitoring"
        };
        RefreshLevel();
    }

    /// <summary>
    /// Writes the moved position and every pending value in one update and forgets them; a failed
    /// write keeps them for the next idle point.
    /// </summary>
    public void FlushPendingState()
    {
        if (Location != _savedLocation)
        {
            Pend("MiniDeck", "Left", Left.ToString());
            Pend("MiniDeck", "Top", Top.ToString());
        }
        if (_pending.Count == 0) return;
        try
        {
            IniConfigLoader.UpdateValues(_configPath, _pending.Select(p => new IniConfigLoader.IniValue(p.Key.Section, p.Key.Key, p.Value)).ToList());
            _pending.Clear();
            _savedLocation = Location;
        }
        catch (Exception ex)
        {
            _logger.Error("Unable to save mini deck state.", ex);
        }
    }

    public void ShowOrActivate()
    {
        if (!Visible) Show();
        Activate();
    }

    public void HideFromTrayToggle() => Hide();

    private Button AddButton(int index, Action onClick)
    {
        var button = new Button { Location = new Point(10 + index % 2 * 200, 10 + index / 2 * 32), Size = new Size(190, 28) };
        button.Click += (_, _) => onClick();
        Controls.Add(button);
        return button;
    }

    /// <summary>A non-empty suffix marks the active mode, which stays enabled as its own toggle.</summary>
    private void SetMode(Button button, AirClipFeature feature, string text, string activeSuffix, bool anyActive)
    {
        var licensed = _features.IsLicensed(feature);
        button.Text = text + activeSuffix + (licensed ? "" : " (Pro)");
        button.Enabled = licensed && (!anyActive || activeSuffix.Length > 0);
    }

    private void RefreshLevel()
    {
        var db = _engine.LastRmsDb;
        _levelLabel.Text = "Input level: " + (double.IsNegativeInfinity(db) ? "No signal" : $"{db:0.0} dB");
        _voiceLabel.Text = $"Voice Level {_voiceLevel.Value:+0;-0;0} dB";
        _voiceLevel.Enabled = _mute.Enabled = _engine.MicrophoneActive;
    }

    private void Pend(string section, string key, string value) => _pending[(section, key)] = value;
}
