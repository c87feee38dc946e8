/*
 * Runs a notification-area icon and its context menu as the user-facing front of the audio engine.
 * The constructor builds the menu items, loads three icons and subscribes to the engine's stop and
 * mode-change events. UpdateStatus refreshes the header, tooltip, icon, item states, mini deck and
 * transition balloons; it and the event handlers first re-post themselves to the menu's thread
 * when called from elsewhere. Menu clicks call engine toggles, and the Snap-Back duration items
 * write the chosen length to the INI file, reload it and then start a capture. License state gates
 * every mode item and adds a " (Pro)" marker, and Dispose releases the timer, windows and icons.
 */
using AirClip.Audio;
using AirClip.Config;
using AirClip.Licensing;
using AirClip.Logging;
using AirClip.Utils;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;

namespace AirClip.Tray;

/// <summary>
/// Owns the icons, blink timer, settings dialog and mini deck it creates, and releases all of them
/// in Dispose.
/// </summary>
internal sealed class TrayController : IDisposable
{
    private readonly AudioEngine _audioEngine;
    /// <summary>
    /// Not readonly because ApplyConfig replaces it and StartSnapBackWithDuration swaps in a copy
    /// reloaded from disk.
    /// </summary>
    private AppConfig _config;
    private readonly string _configPath;
    private readonly AppLogger _logger;
    private readonly LicenseManager _licenseManager;
    private readonly NotifyIcon _notifyIcon;
    /// <summary>
    /// The three icons are loaded once, swapped by UpdateTrayIcon and TogglePausedBlinkIcon, and
    /// disposed only after the NotifyIcon.
    /// </summary>
    private readonly Icon _idleIcon;
    private readonly Icon _recordingIcon;
    private readonly Icon _errorIcon;
    private readonly ToolStripMenuItem _headerItem;
    private readonly ToolStripMenuItem _manualRecordingItem;
    private readonly ToolStripMenuItem _snapBackRecordingItem;
    /// <summary>
    /// Each duration item keeps its seconds in Tag, which UpdateSnapBackDurationItems reads back to
    /// set text, check mark and enabled state.
    /// </summary>
    private readonly ToolStripMenuItem _snapBack10Item;
    private readonly ToolStripMenuItem _snapBack15Item;
    private readonly ToolStripMenuItem _snapBack30Item;
    private readonly ToolStripMenuItem _snapBack60Item;
    private readonly ToolStripMenuItem _cueRecordingItem;
    private readonly ToolStripMenuItem _oneShotRecordingItem;
    private readonly ToolStripMenuItem _automaticRecordingItem;
    private readonly ToolStripMenuItem _stopItem;
    private readonly ToolStripMenuItem _pauseResumeItem;
    /// <summary>
    /// Runs only while the status is Paused or CuePaused, flipping the icon on every tick.
    /// </summary>
    private readonly System.Windows.Forms.Timer _pausedBlinkTimer = new();
    private readonly FeatureAvailability _features;
    /// <summary>
    /// Null until the first UpdateStatus call, so the first status sets a baseline and shows no
    /// balloon.
    /// </summary>
    private AirClipStatus? _lastStatus;
    private bool _pausedBlinkOn;
    /// <summary>
    /// Set when an auto-mode clip is saved and cleared when the folder is next opened on disarm, so
    /// a batch of clips opens the folder once.
    /// </summary>
    private bool _hasSavedAutoClips;
    /// <summary>
    /// Both windows are created on demand and replaced once disposed.
    /// </summary>
    private SettingsDialog? _settingsDialog;
    private MiniDeckForm? _miniDeck;

    public event EventHandler? ExitRequested;
    public event EventHandler? LicenseChanged;

    public TrayController(AudioEngine audioEngine, AppConfig config, string configPath, AppLogger logger, LicenseManager licenseManager)
    {
        _audioEngine = audioEngine;
        _config = config;
        _configPath = configPath;
        _logger = logger;
        _licenseManager = licenseManager;
        // Must be created before any CreateFeatureItem call, because ApplyFeatureLabel reads the
        // license through it.
        _features = new FeatureAvailability(_licenseManager);
        _headerItem = new ToolStripMenuItem("AirClip Starting") { Enabled = false };
        _manualRecordingItem = CreateFeatureItem(
            AirClipFeature.ManualRecording,
            "●  Record Now",
            _config.Hotkeys.ToggleRecord,
            (_, _) => ToggleManualRecordingFromMenu());
        _cueRecordingItem = CreateFeatureItem(
            AirClipFeature.CueRecording,
            "‖  Cue Record",
            _config.Hotkeys.CueRecord,
            (_, _) => _audioEngine.ToggleCueRecording());
        // The parent item has no click handler; only its duration children start a capture.
        _snapBackRecordingItem = CreateFeatureItem(AirClipFeature.SnapBackRecording, "↺  Snap-Back", _config.Hotkeys.SnapBackRecord, null);
        _snapBack10Item = CreateSnapBackDurationItem(10);
        _snapBack15Item = CreateSnapBackDurationItem(15);
        _snapBack30Item = CreateSnapBackDurationItem(30);
        _snapBack60Item = CreateSnapBackDurationItem(60);
        _snapBackRecordingItem.DropDownItems.AddRange(new ToolStripItem[] { _snapBack10Item, _snapBack15Item, _snapBack30Item, _snapBack60Item });
        _oneShotRecordingItem = CreateFeatureItem(
            AirClipFeature.OneShotRecording,
            "◎  One-Shot",
            _config.Hotkeys.OneShotRecord,
            (_, _) => _audioEngine.ToggleOneShotMode());
        _automaticRecordingItem = CreateFeatureItem(
            AirClipFeature.AutoRecording,
            "∞  Auto",
            _config.Hotkeys.ToggleAutoMode,
            (_, _) => _audioEngine.ToggleAutoMode());
        // Esc is only a label on the menu item; no key binding is set here.
        _stopItem = new ToolStripMenuItem("■  Stop", null, (_, _) => StopActiveMode()) { ShortcutKeyDisplayString = "Esc" };
        _pauseResumeItem = new ToolStripMenuItem("‖  Pause / Resume", null, (_, _) => _audioEngine.TogglePauseRecording()) { ShortcutKeyDisplayString = _config.Hotkeys.TogglePause };
        // Loaded before the NotifyIcon is built, since its starting icon is the idle one.
        _idleIcon = IconResources.Load("AirClipIdle.ico");
        _recordingIcon = IconResources.Load("AirClipRecording.ico");
        _errorIcon = IconResources.Load("AirClipError.ico");

        var menu = new ContextMenuStrip();
        menu.Items.Add(_headerItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(CreateSectionHeader("Recorder"));
        menu.Items.Add(_manualRecordingItem);
        menu.Items.Add(_snapBackRecordingItem);
        menu.Items.Add(_cueRecordingItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(CreateSectionHeader("Smart Capture"));
        menu.Items.Add(_oneShotRecordingItem);
        menu.Items.Add(_automaticRecordingItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(_stopItem);
        menu.Items.Add(_pauseResumeItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Open Recordings Folder", null, (_, _) => OpenRecordingsFolder()));
        menu.Items.Add(CreateConfigurationMenu());
        menu.Items.Add(CreateHelpMenu());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Exit", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty)));

        _notifyIcon = new NotifyIcon
        {
            ContextMenuStrip = menu,
            Icon = _idleIcon,
            Text = "AirClip",
            Visible = true
        };
        // Left click toggles the mini deck; the context menu stays on the right button.
        _notifyIcon.MouseUp += (_, args) =>
        {
            if (args.Button == MouseButtons.Left)
            {
                ToggleMiniDeck();
            }
        };

        // Engine events can be raised off the UI thread; each handler marshals itself back through
        // the menu.
        _audioEngine.RecordingStopped += (_, args) => OnRecordingStopped(args);
        _audioEngine.AutoModeChanged += (_, args) => OnAutoModeChanged(args);
        _audioEngine.OneShotModeChanged += (_, args) => OnOneShotModeChanged(args);
        // At 600 ms per tick, a full recording/idle blink cycle takes 1.2 seconds.
        _pausedBlinkTimer.Interval = 600;
        _pausedBlinkTimer.Tick += (_, _) => TogglePausedBlinkIcon();
    }

    /// <summary>
    /// Refreshes only the displayed hotkey texts, the duration checks and the mini deck; the audio
    /// engine is not passed the new config here.
    /// </summary>
    public void ApplyConfig(AppConfig config)
    {
        _config = config;
        _manualRecordingItem.ShortcutKeyDisplayString = _config.Hotkeys.ToggleRecord;
        _cueRecordingItem.ShortcutKeyDisplayString = _config.Hotkeys.CueRecord;
        _snapBackRecordingItem.ShortcutKeyDisplayString = _config.Hotkeys.SnapBackRecord;
        _oneShotRecordingItem.ShortcutKeyDisplayString = _config.Hotkeys.OneShotRecord;
        _automaticRecordingItem.ShortcutKeyDisplayString = _config.Hotkeys.ToggleAutoMode;
        _pauseResumeItem.ShortcutKeyDisplayString = _config.Hotkeys.TogglePause;
        UpdateSnapBackDurationItems();
        _miniDeck?.ApplyConfig(_config);
    }

    private static ToolStripMenuItem CreateSectionHeader(string text)
    {
        return new ToolStripMenuItem(text)
        {
            Enabled = false
        };
    }

    /// <summary>
    /// Tag records the feature, and the label gets " (Pro)" at once when that feature is not
    /// licensed.
    /// </summary>
    private ToolStripMenuItem CreateFeatureItem(AirClipFeature feature, string text, string hotkey, EventHandler? onClick)
    {
        var item = new ToolStripMenuItem(text, null, onClick)
        {
            ShortcutKeyDisplayString = hotkey,
            Tag = feature
        };
        ApplyFeatureLabel(item, feature);
        return item;
    }

    /// <summary>
    /// The lambda captures seconds, so each item starts Snap-Back with its own length.
    /// </summary>
    private ToolStripMenuItem CreateSnapBackDurationItem(int seconds)
    {
        return new ToolStripMenuItem(
            $"Last {seconds}s",
            null,
            (_, _) => StartSnapBackWithDuration(seconds))
        {
            Tag = seconds
        };
    }

    public void UpdateStatus(AirClipStatus status)
    {
        // When the menu's handle lives on another thread the call is re-posted with BeginInvoke
        // and this pass ends; with no menu it carries on in place.
        if (_notifyIcon.ContextMenuStrip?.InvokeRequired == true)
        {
            _notifyIcon.ContextMenuStrip.BeginInvoke(() => UpdateStatus(status));
            return;
        }

        var quality = RecordingQualityText();
        var brand = BrandName();
        // Statuses that carry audio also show the quality preset name; any unlisted status reads
        // as Monitoring.
        _headerItem.Text = status switch
        {
            AirClipStatus.Recording => $"{brand} - Recording - {quality}",
            AirClipStatus.AutoArmed => $"{brand} - Auto Armed",
            AirClipStatus.OneShotWaiting => $"{brand} - One-Shot Waiting",
            AirClipStatus.OneShotRecording => $"{brand} - One-Shot Recording - {quality}",
            AirClipStatus.SnapBackRecording => $"{brand} - Snap-Back Recording - {quality}",
            AirClipStatus.CuePaused => $"{brand} - Cue Paused - {quality}",
            AirClipStatus.Paused => $"{brand} - Paused - {quality}",
            AirClipStatus.Error => $"{brand} - Error",
            _ => $"{brand} - Monitoring"
        };
        UpdateRecordingModeItems(status);
        UpdateTrayIcon(status);
        _miniDeck?.UpdateStatus(status);
        // The tooltip always uses the plain name without quality, unlike the header, which can
        // read "AirClip Pro".
        _notifyIcon.Text = status switch
        {
            AirClipStatus.Recording => "AirClip - Recording",
            AirClipStatus.AutoArmed => "AirClip - Auto Armed",
            AirClipStatus.OneShotWaiting => "AirClip - One-Shot Waiting",
            AirClipStatus.OneShotRecording => "AirClip - One-Shot Recording",
            AirClipStatus.SnapBackRecording => "AirClip - Snap-Back Recording",
            AirClipStatus.CuePaused => "AirClip - Cue Paused",
            AirClipStatus.Paused => "AirClip - Paused",
            AirClipStatus.Error => "AirClip - Error",
            _ => "AirClip - Monitoring"
        };

        // Balloons fire only on a change of status, so repeated Recording updates stay silent.
        if (_lastStatus is { } previous && previous != status)
        {
            if (status is AirClipStatus.OneShotRecording or AirClipStatus.SnapBackRecording or AirClipStatus.Recording)
            {
                // No start balloon while auto mode is armed; auto mode announces itself through
                // OnAutoModeChanged.
                if (!_audioEngine.AutoModeArmed)
                {
                    // The pause hint is added for manual and Snap-Back recording only, not for
                    // One-Shot.
                    var pauseHint = status is AirClipStatus.SnapBackRecording or AirClipStatus.Recording
                        ? $" Press {_config.Hotkeys.TogglePause} to pause/resume."
                        : "";
                    ShowBalloon("AirClip recording", $"Recording started - {quality}.{pauseHint}", ToolTipIcon.Info);
                }
            }
            else if (status == AirClipStatus.CuePaused)
            {
                ShowBalloon("AirClip cue recording", $"Cue recording is paused - {quality}. Press {_config.Hotkeys.TogglePause} to start writing audio.", ToolTipIcon.Info);
            }
            else if (status == AirClipStatus.Error)
            {
                ShowBalloon("AirClip error", "Check AirClip.log for details.", ToolTipIcon.Error);
            }
        }

        // Monitoring, the engine's idle status, is the point where the mini deck may write out state
        // it held back during a capture.
        if (status == AirClipStatus.Monitoring)
        {
            _miniDeck?.FlushPendingState();
        }

        // Stored last, so the change test above compares against the status from the previous
        // call.
        _lastStatus = status;
    }

    private void UpdateTrayIcon(AirClipStatus status)
    {
        if (status is AirClipStatus.CuePaused or AirClipStatus.Paused)
        {
            // Restarting is skipped while the timer runs, so repeated paused updates do not reset
            // the blink phase.
            if (!_pausedBlinkTimer.Enabled)
            {
                _pausedBlinkOn = true;
                _notifyIcon.Icon = _recordingIcon;
                _pausedBlinkTimer.Start();
            }
            return;
        }

        // Any non-paused status stops the blink and resets its phase before the fixed icon is
        // chosen.
        if (_pausedBlinkTimer.Enabled)
        {
            _pausedBlinkTimer.Stop();
        }
        _pausedBlinkOn = false;
        _notifyIcon.Icon = status switch
        {
            AirClipStatus.OneShotRecording or AirClipStatus.SnapBackRecording or AirClipStatus.Recording => _recordingIcon,
            AirClipStatus.Error => _errorIcon,
            _ => _idleIcon
        };
    }

    /// <summary>
    /// Alternates between the recording and idle icons, starting from the recording icon set when
    /// the blink began.
    /// </summary>
    private void TogglePausedBlinkIcon()
    {
        _pausedBlinkOn = !_pausedBlinkOn;
        _notifyIcon.Icon = _pausedBlinkOn ? _recordingIcon : _idleIcon;
    }

    /// <summary>
    /// Balloons stay up for 5000 ms; when notifications are off, only the title is logged, with the
    /// setting shown as "0".
    /// </summary>
    public void ShowBalloon(string title, string text, ToolTipIcon icon)
    {
        if (_config.App.ShowNotifications)
        {
            _notifyIcon.ShowBalloonTip(5000, title, text, icon);
        }
        else
        {
            _logger.Info($"Notification suppressed: {title} ShowNotifications={ToIniBool(false)}");
        }
    }

    /// <summary>
    /// Failures are logged and shown as a balloon, which also covers the call made after a save.
    /// </summary>
    private void OpenRecordingsFolder()
    {
        try
        {
            ExplorerFolder.Show(_config.Recording.OutputFolder);
        }
        catch (Exception ex)
        {
            _logger.Error("Unable to open recordings folder.", ex);
            ShowBalloon("AirClip folder error", ex.Message, ToolTipIcon.Error);
        }
    }

    /// <summary>
    /// Recording, Paused, SnapBackRecording and CuePaused stop the capture; every other status,
    /// including OneShotRecording, starts a manual one.
    /// </summary>
    private void ToggleManualRecordingFromMenu()
    {
        if (_audioEngine.Status is AirClipStatus.Recording or AirClipStatus.Paused or AirClipStatus.SnapBackRecording or AirClipStatus.CuePaused)
        {
            _audioEngine.StopRecording();
        }
        else
        {
            _audioEngine.StartRecording();
        }
    }

    /// <summary>
    /// Checks in order: armed auto mode is disarmed, then armed One-Shot, then any running capture
    /// is stopped; when idle nothing happens.
    /// </summary>
    private void StopActiveMode()
    {
        if (_audioEngine.AutoModeArmed)
        {
            _audioEngine.ToggleAutoMode();
        }
        else if (_audioEngine.OneShotArmed)
        {
            _audioEngine.ToggleOneShotMode();
        }
        else if (_audioEngine.Status is AirClipStatus.OneShotRecording or AirClipStatus.Recording or AirClipStatus.Paused or AirClipStatus.SnapBackRecording or AirClipStatus.CuePaused)
        {
            _audioEngine.StopRecording();
        }
    }

    private void StartSnapBackWithDuration(int seconds)
    {
        // The license is checked here as well as in the items' enabled state, and an unlicensed
        // click only shows a balloon.
        if (!_features.IsLicensed(AirClipFeature.SnapBackRecording))
        {
            ShowBalloon("AirClip Pro feature", "Snap-Back Recording requires AirClip Pro.", ToolTipIcon.Info);
            return;
        }

        try
        {
            // Order matters: the value is written, the whole file is reloaded and applied to the
            // engine before the toggle, so the capture uses the new length. Choosing "Last 15s"
            // writes SnapBackSeconds=15 under Recording, then starts a 15 second Snap-Back.
            IniConfigLoader.UpdateValue(_configPath, "Recording", "SnapBackSeconds", seconds.ToString());
            // Reloading replaces the whole config with the file's contents, not just this one
            // value.
            _config = IniConfigLoader.LoadOrCreate(_configPath);
            _audioEngine.ApplyConfig(_config);
            UpdateSnapBackDurationItems();
            _audioEngine.ToggleSnapBackRecording();
        }
        catch (Exception ex)
        {
            _logger.Error("Unable to start Snap-Back with selected duration.", ex);
            ShowBalloon("AirClip Snap-Back error", ex.Message, ToolTipIcon.Error);
        }
    }

    private ToolStripMenuItem CreateConfigurationMenu()
    {
        var configurationMenu = new ToolStripMenuItem("Configuration");
        configurationMenu.DropDownItems.Add(new ToolStripMenuItem("Open Settings", null, (_, _) => OpenSettings()));
        // The log path from config may be relative; OpenConfiguredFile resolves it against the
        // config folder.
        configurationMenu.DropDownItems.Add(new ToolStripMenuItem("Open Log File", null, (_, _) => OpenConfiguredFile(_config.App.LogFile, "log")));
        return configurationMenu;
    }

    private void OnRecordingStopped(RecordingStoppedEventArgs args)
    {
        // Same thread marshalling as UpdateStatus.
        if (_notifyIcon.ContextMenuStrip?.InvokeRequired == true)
        {
            _notifyIcon.ContextMenuStrip.BeginInvoke(() => OnRecordingStopped(args));
            return;
        }

        // Manual saves get a balloon with the file name and may open the folder at once; auto
        // saves are only logged and flagged for the folder to open on disarm.
        if (!args.IsAutoMode)
        {
            ShowBalloon("AirClip recording saved", Path.GetFileName(args.FilePath), ToolTipIcon.Info);

            if (_config.Recording.OpenFolderAfterSave)
            {
                OpenRecordingsFolder();
            }
        }
        else
        {
            _hasSavedAutoClips = true;
            _logger.Info($"Auto recording saved: {args.FilePath}");
        }
    }

    private void OpenAutoClipFolderIfNeeded()
    {
        if (!_hasSavedAutoClips)
        {
            return;
        }

        // The flag is cleared before the folder opens, so a failure to open does not cause a retry
        // on the next disarm.
        _hasSavedAutoClips = false;
        if (_config.Recording.OpenFolderAfterSave)
        {
            OpenRecordingsFolder();
        }
    }

    /// <summary>
    /// The flag read on disarm is shared with OnOneShotModeChanged, so whichever mode disarms first
    /// consumes it.
    /// </summary>
    private void OnAutoModeChanged(AutoModeChangedEventArgs args)
    {
        if (_notifyIcon.ContextMenuStrip?.InvokeRequired == true)
        {
            _notifyIcon.ContextMenuStrip.BeginInvoke(() => OnAutoModeChanged(args));
            return;
        }

        // UpdateRecordingModeItems below rewrites this item's text and check from the engine
        // status.
        _automaticRecordingItem.Text = args.IsArmed
            ? "Stop Automatic Recording"
            : "Start Automatic Recording";
        _automaticRecordingItem.Checked = args.IsArmed;
        ShowBalloon("AirClip auto mode", args.IsArmed ? "Auto recording is armed." : "Auto recording stopped.", ToolTipIcon.Info);

        if (!args.IsArmed)
        {
            OpenAutoClipFolderIfNeeded();
        }

        // Status is read from the engine, since this event carries only the armed flag.
        UpdateRecordingModeItems(_audioEngine.Status);
        _miniDeck?.UpdateStatus(_audioEngine.Status);
    }

    /// <summary>
    /// Follows the same pattern as OnAutoModeChanged but for the One-Shot item.
    /// </summary>
    private void OnOneShotModeChanged(AutoModeChangedEventArgs args)
    {
        if (_notifyIcon.ContextMenuStrip?.InvokeRequired == true)
        {
            _notifyIcon.ContextMenuStrip.BeginInvoke(() => OnOneShotModeChanged(args));
            return;
        }

        _oneShotRecordingItem.Text = args.IsArmed
            ? "Stop One-Shot Recording"
            : "Start One-Shot Recording";
        _oneShotRecordingItem.Checked = args.IsArmed;
        ShowBalloon("AirClip one-shot", args.IsArmed ? "One-shot is waiting for audio." : "One-shot recording stopped.", ToolTipIcon.Info);

        if (!args.IsArmed)
        {
            OpenAutoClipFolderIfNeeded();
        }

        UpdateRecordingModeItems(_audioEngine.Status);
        _miniDeck?.UpdateStatus(_audioEngine.Status);
    }

    private ToolStripMenuItem CreateHelpMenu()
    {
        var helpMenu = new ToolStripMenuItem("Help");
        helpMenu.DropDownItems.Add(new ToolStripMenuItem("Buy AirClip Pro", null, (_, _) => BuyProLicense()));
        helpMenu.DropDownItems.Add(new ToolStripMenuItem("Import License...", null, (_, _) => InstallLicenseFile()));
        helpMenu.DropDownItems.Add(new ToolStripMenuItem("Recover License", null, (_, _) => RecoverLicense()));
        helpMenu.DropDownItems.Add(new ToolStripSeparator());
        helpMenu.DropDownItems.Add(new ToolStripMenuItem("User Guide", null, (_, _) => OpenUserGuide()));
        helpMenu.DropDownItems.Add(new ToolStripMenuItem("About", null, (_, _) => ShowAbout()));
        return helpMenu;
    }

    /// <summary>
    /// Both store actions open a fixed address through LicenseManager.OpenUri.
    /// </summary>
    private static void BuyProLicense()
    {
        LicenseManager.OpenUri(new Uri("https://store.example"));
    }

    private static void RecoverLicense()
    {
        LicenseManager.OpenUri(new Uri("https://store.example/recover"));
    }

    private void InstallLicenseFile()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Import AirClip License",
            Filter = "AirClip license (*.json)|*.json|All files (*.*)|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }

        // Install returns a status whether or not the file held a Pro license.
        var status = _licenseManager.Install(dialog.FileName);
        // Listeners are told on every import attempt, and the items are refreshed because
        // licensing decides their labels and enabled state.
        LicenseChanged?.Invoke(this, EventArgs.Empty);
        UpdateRecordingModeItems(_audioEngine.Status);
        _miniDeck?.UpdateStatus(_audioEngine.Status);

        // Success shows a fixed message; otherwise the status message is shown as a warning.
        MessageBox.Show(
            status.IsPro ? "AirClip Pro is active." : status.Message,
            "AirClip License",
            MessageBoxButtons.OK,
            status.IsPro ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private string BuildLicenseDetails()
    {
        // Refresh is called first, so the About box shows the license as it stands now.
        _licenseManager.Refresh();
        var status = _licenseManager.Status;
        if (!status.IsPro)
        {
            // The free edition lists the machine ID alongside the status message.
            return $"Edition: Free{Environment.NewLine}{status.Message}{Environment.NewLine}{Environment.NewLine}Machine ID: {LicenseManager.MachineId()}";
        }

        // A missing expiry date prints "Never"; a date prints as, for example, 2030-01-31.
        return $"Edition: Pro{Environment.NewLine}Licensed to: {status.Licensee}{Environment.NewLine}License ID: {status.LicenseId}{Environment.NewLine}Expires: {status.ExpiresAtUtc?.ToString("yyyy-MM-dd") ?? "Never"}";
    }

    private void OpenUserGuide()
    {
        var assemblyGuide = Path.Combine(AppContext.BaseDirectory, "UserGuide.html");
        var configGuide = Path.Combine(ConfigFolder, "UserGuide.html");
        // The guide beside the executable wins; otherwise the config folder copy is tried, and
        // OpenFile warns if it is missing.
        var path = File.Exists(assemblyGuide) ? assemblyGuide : configGuide;
        OpenFile(path, "user guide");
    }

    private void ShowAbout()
    {
        var assembly = typeof(TrayController).Assembly;
        // Version falls back through the informational version, the executable's file version, the
        // assembly version and finally "Unknown".
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? GetExecutableFileVersion()
            ?? assembly.GetName().Version?.ToString()
            ?? "Unknown";
        var copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright
            ?? $"Copyright (c) {DateTime.Now:yyyy}";

        MessageBox.Show(
            $"AirClip{Environment.NewLine}{Environment.NewLine}Version {version}{Environment.NewLine}{copyright}{Environment.NewLine}{Environment.NewLine}{BuildLicenseDetails()}",
            "About AirClip",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    private static string? GetExecutableFileVersion()
    {
        var processPath = Environment.ProcessPath;
        // Null for an empty or missing process path, and FileVersion can be null too; either way
        // the chain in ShowAbout goes on to the next source.
        return string.IsNullOrWhiteSpace(processPath)
            ? null
            : FileVersionInfo.GetVersionInfo(processPath).FileVersion;
    }

    /// <summary>
    /// Derives one active flag per mode from the status plus engine flags, then sets text, checks
    /// and enabled state together.
    /// </summary>
    private void UpdateRecordingModeItems(AirClipStatus status)
    {
        var oneShotActive = status is AirClipStatus.OneShotWaiting or AirClipStatus.OneShotRecording;
        // Recording counts as auto only while the engine reports an auto capture running.
        var autoActive = status == AirClipStatus.AutoArmed ||
                         (status == AirClipStatus.Recording && _audioEngine.AutoRecordingActive);
        var paused = status == AirClipStatus.Paused;
        var cuePaused = status == AirClipStatus.CuePaused;
        var cueActive = _audioEngine.CueRecordingActive;
        // Paused alone is ambiguous; the engine flag decides whether it belongs to Snap-Back or to
        // manual.
        var snapBackActive = status == AirClipStatus.SnapBackRecording || (paused && _audioEngine.SnapBackRecordingActive);
        // Manual is the residual case: Recording or Paused not claimed by any other mode. Paused
        // with SnapBackRecordingActive gives snapBackActive true and manualActive false.
        var manualActive = (status == AirClipStatus.Recording || paused)
                           && !autoActive && !oneShotActive && !snapBackActive && !cueActive;
        // CuePaused counts as busy even when the cue flag is false.
        var anyActive = manualActive || snapBackActive || cueActive || cuePaused || oneShotActive || autoActive;

        _manualRecordingItem.Text = manualActive ? "●  Record Now (Active)" : "●  Record Now";
        _snapBackRecordingItem.Text = snapBackActive ? "↺  Snap-Back (Active)" : "↺  Snap-Back";
        _cueRecordingItem.Text = cueActive ? "‖  Cue Record (Armed)" : "‖  Cue Record";
        _oneShotRecordingItem.Text = oneShotActive ? "◎  One-Shot (Waiting)" : "◎  One-Shot";
        _automaticRecordingItem.Text = autoActive ? "∞  Auto (Armed)" : "∞  Auto";
        // Labels are applied after the texts are set, because ApplyFeatureLabel strips and re-adds
        // the " (Pro)" suffix.
        ApplyFeatureLabel(_manualRecordingItem, AirClipFeature.ManualRecording);
        ApplyFeatureLabel(_snapBackRecordingItem, AirClipFeature.SnapBackRecording);
        ApplyFeatureLabel(_cueRecordingItem, AirClipFeature.CueRecording);
        ApplyFeatureLabel(_oneShotRecordingItem, AirClipFeature.OneShotRecording);
        ApplyFeatureLabel(_automaticRecordingItem, AirClipFeature.AutoRecording);

        _manualRecordingItem.Checked = manualActive;
        _snapBackRecordingItem.Checked = snapBackActive;
        _cueRecordingItem.Checked = cueActive;
        _oneShotRecordingItem.Checked = oneShotActive;
        _automaticRecordingItem.Checked = autoActive;
        // An item is enabled when nothing runs or it is the running mode, and only if licensed.
        // During Snap-Back, only Snap-Back, Stop and Pause stay usable.
        _manualRecordingItem.Enabled = IsFeatureEnabled(AirClipFeature.ManualRecording, !anyActive || manualActive);
        _snapBackRecordingItem.Enabled = IsFeatureEnabled(AirClipFeature.SnapBackRecording, !anyActive || snapBackActive);
        _cueRecordingItem.Enabled = IsFeatureEnabled(AirClipFeature.CueRecording, !anyActive || cueActive);
        _oneShotRecordingItem.Enabled = IsFeatureEnabled(AirClipFeature.OneShotRecording, !anyActive || oneShotActive);
        _automaticRecordingItem.Enabled = IsFeatureEnabled(AirClipFeature.AutoRecording, !anyActive || autoActive);
        _stopItem.Enabled = anyActive;
        _pauseResumeItem.Text = status is AirClipStatus.CuePaused or AirClipStatus.Paused ? "▶  Resume" : "‖  Pause / Resume";
        // The "is" pattern binds first, so pause needs one of the four statuses and neither auto
        // nor One-Shot active.
        _pauseResumeItem.Enabled = status is AirClipStatus.Recording or AirClipStatus.Paused or AirClipStatus.SnapBackRecording or AirClipStatus.CuePaused
            && !autoActive && !oneShotActive;
        UpdateSnapBackDurationItems();
    }

    private bool IsFeatureEnabled(AirClipFeature feature, bool stateAllows)
    {
        // Both the state and the license must allow the item.
        return stateAllows && _features.IsLicensed(feature);
    }

    private void ApplyFeatureLabel(ToolStripMenuItem item, AirClipFeature feature)
    {
        // Stripping first keeps repeated calls from stacking suffixes; null text is treated as
        // empty.
        var baseText = (item.Text ?? "").Replace(" (Pro)", "");
        item.Text = _features.IsLicensed(feature) ? baseText : $"{baseText} (Pro)";
    }

    private void UpdateSnapBackDurationItems()
    {
        var items = new[] { _snapBack10Item, _snapBack15Item, _snapBack30Item, _snapBack60Item };
        // Durations are selectable only in plain Monitoring with neither auto nor One-Shot armed.
        var enabled = !_audioEngine.AutoModeArmed
            && !_audioEngine.OneShotArmed
            && _audioEngine.Status == AirClipStatus.Monitoring;
        var snapBackLicensed = _features.IsLicensed(AirClipFeature.SnapBackRecording);

        foreach (var item in items)
        {
            // Items without an int Tag are skipped rather than mislabelled.
            if (item.Tag is not int seconds)
            {
                continue;
            }

            item.Text = seconds == 30 ? $"Last {seconds}s (Default)" : $"Last {seconds}s";
            // Only an exact match is checked, so a configured value such as 20 leaves all four
            // unchecked.
            item.Checked = _config.Recording.SnapBackSeconds == seconds;
            item.Enabled = enabled && snapBackLicensed;
        }
    }

    private void OpenSettings()
    {
        // One settings window at a time; the runtime snapshot is taken only when the window is
        // created.
        if (_settingsDialog is null || _settingsDialog.IsDisposed)
        {
            _settingsDialog = new SettingsDialog(_config, CreateRuntimeSnapshot(), _configPath, _features);
            // Clearing the field on close makes the next open build a fresh dialog.
            _settingsDialog.FormClosed += (_, _) => _settingsDialog = null;
            _settingsDialog.Show();
            return;
        }

        // An existing window is restored from minimized and brought to the front instead of being
        // duplicated.
        if (_settingsDialog.WindowState == FormWindowState.Minimized)
        {
            _settingsDialog.WindowState = FormWindowState.Normal;
        }
        _settingsDialog.Activate();
    }

    private void OpenMiniDeck()
    {
        if (_miniDeck is null || _miniDeck.IsDisposed)
        {
            // A disposed deck is replaced by a new one built from the current config.
            _miniDeck = new MiniDeckForm(_audioEngine, _config, _features, _configPath, _logger);
        }

        _miniDeck.ShowOrActivate();
        // The status is pushed right after showing, so a newly created deck matches the engine.
        _miniDeck.UpdateStatus(_audioEngine.Status);
    }

    private void ToggleMiniDeck()
    {
        // Hides only a deck that exists, is not disposed and is visible; every other case opens
        // it.
        if (_miniDeck is not null && !_miniDeck.IsDisposed && _miniDeck.Visible)
        {
            _miniDeck.HideFromTrayToggle();
            return;
        }

        OpenMiniDeck();
    }

    private RuntimeSettingsSnapshot CreateRuntimeSnapshot()
    {
        // Engine values are captured as text at this moment and do not update later.
        return new RuntimeSettingsSnapshot(
            _audioEngine.Status.ToString(),
            _audioEngine.ActiveCaptureDeviceName,
            _audioEngine.CaptureFormatText,
            _audioEngine.RequestedMonitorDeviceName,
            _audioEngine.ActiveMonitorDeviceName,
            _audioEngine.ActiveMicrophoneDeviceName,
            FormatDb(_audioEngine.LastRmsDb));
    }

    /// <summary>
    /// Writes booleans as "1" or "0".
    /// </summary>
    private static string ToIniBool(bool value) => value ? "1" : "0";

    /// <summary>
    /// Uses the display name of the preset matching the configured recording quality.
    /// </summary>
    private string RecordingQualityText()
    {
        return RecordingQualityPresets.Get(_config.Recording.RecordingQuality).DisplayName;
    }

    private string BrandName()
    {
        // The brand shown in the header follows the live license status.
        return _features.Status.IsPro ? "AirClip Pro" : "AirClip";
    }

    private static string FormatDb(double value)
    {
        // Negative infinity reads as "No signal"; -12.34 formats as "-12.3 dB".
        return double.IsNegativeInfinity(value) ? "No signal" : $"{value:0.0} dB";
    }

    /// <summary>The config file's folder, or the base directory when the config path has no folder part.</summary>
    private string ConfigFolder => Path.GetDirectoryName(_configPath) is { Length: > 0 } folder ? folder : AppContext.BaseDirectory;

    private void OpenConfiguredFile(string configuredPath, string label)
    {
        // A relative setting such as "app.log" is joined to the config file's folder; rooted paths
        // are used as given.
        var path = Path.IsPathRooted(configuredPath)
            ? configuredPath
            : Path.Combine(ConfigFolder, configuredPath);
        OpenFile(path, label);
    }

    private void OpenFile(string path, string label)
    {
        try
        {
            // A missing file gives a warning balloon instead of an error.
            if (!File.Exists(path))
            {
                ShowBalloon("AirClip diagnostics", $"The {label} file does not exist yet.", ToolTipIcon.Warning);
                return;
            }

            ExplorerFolder.Open(path);
        }
        catch (Exception ex)
        {
            _logger.Error($"Unable to open {label} file.", ex);
            ShowBalloon("AirClip diagnostics error", ex.Message, ToolTipIcon.Error);
        }
    }

    public void Dispose()
    {
        // The icon is hidden first so it leaves the tray before anything is disposed.
        _notifyIcon.Visible = false;
        _pausedBlinkTimer.Stop();
        _pausedBlinkTimer.Dispose();
        // The mini deck gets its flush before being disposed.
        _miniDeck?.FlushPendingState();
        _miniDeck?.Dispose();
        _settingsDialog?.Close();
        _notifyIcon.Dispose();
        // Icons are disposed after the NotifyIcon that displays them.
        _idleIcon.Dispose();
        _recordingIcon.Dispose();
        _errorIcon.Dispose();
    }

}
