/*
 * Runs the tray application by building the audio engine, tray, global hotkeys, automation command
 * server and a config file watcher. It routes hotkey presses, tray events and automation commands
 * to the engine, and Pro features pass a licence check first. Engine status changes update the
 * tray, decide whether the pause hotkey is registered and let a deferred config reload run. File
 * watcher events are moved to the UI thread and debounced by a 500 ms timer, and the reload is
 * applied only while the engine is idle. The reload swaps in the new config and recreates only the
 * hotkeys whose key strings changed.
 */
namespace AirClip;

using AirClip.Audio;
using AirClip.Automation;
using AirClip.Config;
using AirClip.Hotkeys;
using AirClip.Licensing;
using AirClip.Logging;
using AirClip.Tray;

internal sealed class AirClipAppContext : ApplicationContext
{
    /// <summary>
    /// Holds the config after LicensedConfig.Apply has filtered it for the current licence. It is
    /// replaced on each successful reload and is the baseline the next loaded file is compared
    /// against.
    /// </summary>
    private AppConfig _config;
    private readonly string _configPath;
    private readonly AppLogger _logger;
    private readonly LicenseManager _licenseManager;
    private readonly FeatureAvailability _features;
    private readonly AudioEngine _audioEngine;
    private readonly TrayController _tray;
    /// <summary>
    /// This is a WinForms timer, so Tick runs on the UI thread. It is restarted on every file
    /// event, which collapses a burst of writes into one reload attempt.
    /// </summary>
    private readonly System.Windows.Forms.Timer _configReloadTimer = new();
    /// <summary>
    /// This hidden control gets its handle in the constructor, which binds it to the UI thread so
    /// watcher callbacks from other threads can BeginInvoke onto it.
    /// </summary>
    private readonly System.Windows.Forms.Control _uiDispatcher = new();
    /// <summary>
    /// The hotkey fields are not readonly because ReloadConfig disposes and replaces any hotkey
    /// whose key string changed.
    /// </summary>
    private GlobalHotkey _hotkey;
    private GlobalHotkey _pauseHotkey;
    private GlobalHotkey _autoHotkey;
    private GlobalHotkey _oneShotHotkey;
    private GlobalHotkey _snapBackHotkey;
    private GlobalHotkey _cueHotkey;
    private readonly AutomationCommandServer _commandServer;
    private readonly System.IO.FileSystemWatcher? _configWatcher;
    /// <summary>
    /// Set when a file event is scheduled and cleared only when a reload actually runs, so a reload
    /// deferred by active recording waits until the engine goes idle.
    /// </summary>
    private bool _pendingConfigReload;
    /// <summary>
    /// Guards against re-entry: nested ReloadConfig calls return at once, and file events that
    /// arrive while a reload runs are dropped.
    /// </summary>
    private bool _isReloadingConfig;
    /// <summary>
    /// Tracks the pause hotkey's registration, because that hotkey is registered and unregistered
    /// as the engine status changes rather than once at startup.
    /// </summary>
    private bool _pauseHotkeyRegistered;

    public AirClipAppContext(AppConfig config, string configPath, AppLogger logger, LicenseManager licenseManager, AutomationCommand startupCommand)
    {
        _licenseManager = licenseManager;
        _features = new FeatureAvailability(_licenseManager);
        _config = LicensedConfig.Apply(config, _features);
        _configPath = configPath;
        _logger = logger;
        // Forces handle creation now, on the thread building the context, so that InvokeRequired
        // and BeginInvoke work for events raised later on other threads.
        _uiDispatcher.CreateControl();
        _audioEngine = new AudioEngine(_config, _logger);
        _tray = new TrayController(_audioEngine, _config, _configPath, _logger, _licenseManager);
        _hotkey = new GlobalHotkey(_config.Hotkeys.ToggleRecord, _logger);
        _pauseHotkey = new GlobalHotkey(_config.Hotkeys.TogglePause, _logger);
        _autoHotkey = new GlobalHotkey(_config.Hotkeys.ToggleAutoMode, _logger);
        _oneShotHotkey = new GlobalHotkey(_config.Hotkeys.OneShotRecord, _logger);
        _snapBackHotkey = new GlobalHotkey(_config.Hotkeys.SnapBackRecord, _logger);
        _cueHotkey = new GlobalHotkey(_config.Hotkeys.CueRecord, _logger);
        _commandServer = new AutomationCommandServer(ExecuteAutomationCommand, _logger);
        _configWatcher = CreateConfigWatcher(_configPath);

        _tray.ExitRequested += (_, _) => ExitThread();
        _tray.LicenseChanged += (_, _) => OnLicenseChanged();
        _hotkey.Pressed += (_, _) => _audioEngine.ToggleRecording();
        _pauseHotkey.Pressed += (_, _) => _audioEngine.TogglePauseRecording();
        // Pro hotkeys are wired even when unlicensed; ToggleIfLicensed checks the licence at press
        // time and shows a notice instead of acting.
        _autoHotkey.Pressed += (_, _) => ToggleIfLicensed(AirClipFeature.AutoRecording, () => _audioEngine.ToggleAutoMode());
        _oneShotHotkey.Pressed += (_, _) => ToggleIfLicensed(AirClipFeature.OneShotRecording, () => _audioEngine.ToggleOneShotMode());
        _snapBackHotkey.Pressed += (_, _) => ToggleIfLicensed(AirClipFeature.SnapBackRecording, () => _audioEngine.ToggleSnapBackRecording());
        _cueHotkey.Pressed += (_, _) => ToggleIfLicensed(AirClipFeature.CueRecording, () => _audioEngine.ToggleCueRecording());
        _audioEngine.StatusChanged += (_, status) => _tray.UpdateStatus(status);
        _audioEngine.StatusChanged += (_, status) => UpdatePauseHotkeyRegistration(status);
        // A status change that leaves the engine idle is what lets a deferred reload run, so this
        // last handler retries any pending reload.
        _audioEngine.StatusChanged += (_, _) => ApplyPendingConfigReloadIfIdle();
        // Debounce window in milliseconds. With events at 0, 100 and 200 ms, each one restarts the
        // timer, so a single reload attempt happens at about 700 ms.
        _configReloadTimer.Interval = 500;
        _configReloadTimer.Tick += (_, _) => OnConfigReloadTimerTick();

        // If engine start throws, the command server is not started and the startup command is
        // skipped. The tray shows the error, and the hotkeys below are still registered.
        try
        {
            _audioEngine.Start();
            _tray.UpdateStatus(_audioEngine.Status);
            _commandServer.Start();
            if (startupCommand != AutomationCommand.None)
            {
                var result = ExecuteAutomationCommand(startupCommand);
                _logger.Info($"Startup command {startupCommand}: {result.Message}");
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to start audio engine.", ex);
            _tray.UpdateStatus(AirClipStatus.Error);
            _tray.ShowBalloon("AirClip audio error", ex.Message, System.Windows.Forms.ToolTipIcon.Error);
        }

        // Only the record toggle is registered here. The pause hotkey waits for a status that can
        // be paused, and Pro hotkeys are registered only when licensed.
        if (!_hotkey.Register())
        {
            _tray.ShowBalloon("AirClip hotkey conflict", "Tray menu recording still works.", System.Windows.Forms.ToolTipIcon.Warning);
        }
        RegisterProHotkeys();

        if (_configWatcher is not null)
        {
            // Enabled last, so no reload can be scheduled before the engine, tray and hotkeys
            // exist.
            _configWatcher.EnableRaisingEvents = true;
            _logger.Info("Watching config file for changes: " + _configPath);
        }
    }

    /// <summary>
    /// Used by both the command server and the startup command: it checks the licence for the
    /// feature the command needs, then hands the command to the engine. Any command other than Auto
    /// or OneShot maps to ManualRecording.
    /// </summary>
    private AutomationCommandResult ExecuteAutomationCommand(AutomationCommand command)
    {
        var feature = command switch
        {
            AutomationCommand.Auto => AirClipFeature.AutoRecording,
            AutomationCommand.OneShot => AirClipFeature.OneShotRecording,
            _ => AirClipFeature.ManualRecording,
        };

        if (!_features.IsLicensed(feature))
        {
            return AutomationCommandResult.Error("AirClip Pro is required for this automation command.");
        }

        return _audioEngine.ExecuteAutomationCommand(command);
    }

    private void ToggleIfLicensed(AirClipFeature feature, Action action)
    {
        if (_features.IsLicensed(feature))
        {
            action();
            return;
        }

        _tray.ShowBalloon("AirClip Pro feature", "This feature requires AirClip Pro.", System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Refreshes the licence, registers any newly licensed Pro hotkeys and reloads at once so
    /// LicensedConfig.Apply refilters the settings. This reload is not deferred by active
    /// recording.
    /// </summary>
    private void OnLicenseChanged()
    {
        _features.Refresh();
        RegisterProHotkeys();
        ReloadConfig();
        _tray.ShowBalloon(
            "AirClip license",
            _features.Status.IsPro ? "AirClip Pro features are active." : _features.Status.Message,
            _features.Status.IsPro ? System.Windows.Forms.ToolTipIcon.Info : System.Windows.Forms.ToolTipIcon.Warning);
    }

    /// <summary>
    /// Registers each Pro hotkey whose feature is licensed and warns when registration fails;
    /// hotkeys for unlicensed features are left untouched.
    /// </summary>
    private void RegisterProHotkeys()
    {
        if (_features.IsLicensed(AirClipFeature.AutoRecording) && !_autoHotkey.Register())
        {
            _tray.ShowBalloon("AirClip auto hotkey conflict", "Tray menu auto mode still works.", System.Windows.Forms.ToolTipIcon.Warning);
        }

        if (_features.IsLicensed(AirClipFeature.OneShotRecording) && !_oneShotHotkey.Register())
        {
            _tray.ShowBalloon("AirClip one-shot hotkey conflict", "Tray menu one-shot mode still works.", System.Windows.Forms.ToolTipIcon.Warning);
        }

        if (_features.IsLicensed(AirClipFeature.SnapBackRecording) && !_snapBackHotkey.Register())
        {
            _tray.ShowBalloon("AirClip snap-back hotkey conflict", "Tray menu snap-back recording still works.", System.Windows.Forms.ToolTipIcon.Warning);
        }

        if (_features.IsLicensed(AirClipFeature.CueRecording) && !_cueHotkey.Register())
        {
            _tray.ShowBalloon("AirClip cue hotkey conflict", "Tray menu cue recording still works.", System.Windows.Forms.ToolTipIcon.Warning);
        }
    }

    /// <summary>
    /// Returns null, which leaves reloading off, when the path lacks a directory or file name part,
    /// such as a bare file name. The watcher filter matches only that one file.
    /// </summary>
    private System.IO.FileSystemWatcher? CreateConfigWatcher(string configPath)
    {
        var directory = System.IO.Path.GetDirectoryName(configPath);
        var fileName = System.IO.Path.GetFileName(configPath);
        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fileName))
        {
            _logger.Warn("Config watcher disabled because config path is not watchable: " + configPath);
            return null;
        }

        var watcher = new System.IO.FileSystemWatcher(directory, fileName)
        {
            NotifyFilter = System.IO.NotifyFilters.FileName
                | System.IO.NotifyFilters.Size
                | System.IO.NotifyFilters.LastWrite
                | System.IO.NotifyFilters.CreationTime,
        };

        watcher.Changed += (_, _) => ScheduleConfigReload("changed");
        watcher.Created += (_, _) => ScheduleConfigReload("created");
        // Renamed is watched too, so a save that replaces the file through a rename also schedules
        // a reload.
        watcher.Renamed += (_, _) => ScheduleConfigReload("renamed");
        watcher.Error += (_, args) => _logger.Warn("Config watcher error: " + args.GetException().Message);
        return watcher;
    }

    /// <summary>
    /// FileSystemWatcher raises events on a thread-pool thread, so each event is posted to the UI
    /// thread, where the timer and the reload flags live.
    /// </summary>
    private void ScheduleConfigReload(string reason)
    {
        if (_uiDispatcher.InvokeRequired)
        {
            _uiDispatcher.BeginInvoke(() => ScheduleConfigReloadOnUiThread(reason));
            return;
        }

        ScheduleConfigReloadOnUiThread(reason);
    }

    private void ScheduleConfigReloadOnUiThread(string reason)
    {
        if (_isReloadingConfig) return;

        _logger.Info("Config file " + reason + "; scheduling reload.");
        _pendingConfigReload = true;
        // Stopping and then starting restarts the interval, so each new event pushes the reload
        // another 500 ms out.
        if (_configReloadTimer.Enabled)
        {
            _configReloadTimer.Stop();
        }
        _configReloadTimer.Start();
    }

    private void OnConfigReloadTimerTick()
    {
        // The timer is stopped first so it fires once per burst. If the engine is busy, the
        // pending flag stays set and a later status change retries.
        _configReloadTimer.Stop();
        ApplyPendingConfigReloadIfIdle();
    }

    private void ApplyPendingConfigReloadIfIdle()
    {
        if (!_pendingConfigReload) return;

        if (IsRecordingActive())
        {
            _logger.Info($"Config reload deferred until active recording stops. Status={_audioEngine.Status}");
            return;
        }

        // Cleared before reloading, so a failed reload is not retried until another file event
        // arrives.
        _pendingConfigReload = false;
        ReloadConfig();
    }

    /// <summary>
    /// Armed counts as active, so a reload also waits while the engine is armed and not yet
    /// recording: cue paused, auto armed and one-shot waiting.
    /// </summary>
    private bool IsRecordingActive()
    {
        return _audioEngine.Status is
            AirClipStatus.StartRecordingPending or
            AirClipStatus.Recording or
            AirClipStatus.Paused or
            AirClipStatus.AutoPaused or
            AirClipStatus.Armed or
            AirClipStatus.SnapBackRecording or
            AirClipStatus.OneShotRecording or
            AirClipStatus.CuePaused or
            AirClipStatus.AutoArmed or
            AirClipStatus.OneShotWaiting;
    }

    /// <summary>
    /// Loads the file and, for each hotkey whose string differs case-insensitively from the current
    /// one, disposes the old hotkey and creates a new one with the same handler. Pro hotkeys are
    /// then registered only when licensed. Finally the licensed config goes to the engine and tray.
    /// Any exception is logged and shown, and the finally block always clears the guard.
    /// </summary>
    private void ReloadConfig()
    {
        if (_isReloadingConfig) return;
        try
        {
            _isReloadingConfig = true;
            var loaded = IniConfigLoader.LoadOrCreate(_configPath);
            _logger.Info("Reloading config: " + _configPath);
            if (!loaded.Hotkeys.ToggleRecord.Equals(_config.Hotkeys.ToggleRecord, StringComparison.OrdinalIgnoreCase))
            {
                _hotkey.Dispose();
                _hotkey = new GlobalHotkey(loaded.Hotkeys.ToggleRecord, _logger);
                _hotkey.Pressed += (_, _) => _audioEngine.ToggleRecording();
                if (!_hotkey.Register())
                {
                    _tray.ShowBalloon("AirClip hotkey conflict", "Tray menu recording still works.", System.Windows.Forms.ToolTipIcon.Warning);
                }
            }

            if (!loaded.Hotkeys.TogglePause.Equals(_config.Hotkeys.TogglePause, StringComparison.OrdinalIgnoreCase))
            {
                // The pause hotkey is not registered directly here; it is marked unregistered and
                // then registered only if the current status allows pausing.
                _pauseHotkeyRegistered = false;
                _pauseHotkey.Dispose();
                _pauseHotkey = new GlobalHotkey(loaded.Hotkeys.TogglePause, _logger);
                _pauseHotkey.Pressed += (_, _) => _audioEngine.TogglePauseRecording();
                UpdatePauseHotkeyRegistration(_audioEngine.Status);
            }

            if (!loaded.Hotkeys.ToggleAutoMode.Equals(_config.Hotkeys.ToggleAutoMode, StringComparison.OrdinalIgnoreCase))
            {
                _autoHotkey.Dispose();
                _autoHotkey = new GlobalHotkey(loaded.Hotkeys.ToggleAutoMode, _logger);
                _autoHotkey.Pressed += (_, _) => ToggleIfLicensed(AirClipFeature.AutoRecording, () => _audioEngine.ToggleAutoMode());
                if (_features.IsLicensed(AirClipFeature.AutoRecording) && !_autoHotkey.Register())
                {
                    _tray.ShowBalloon("AirClip auto hotkey conflict", "Tray menu auto mode still works.", System.Windows.Forms.ToolTipIcon.Warning);
                }
            }

            if (!loaded.Hotkeys.OneShotRecord.Equals(_config.Hotkeys.OneShotRecord, StringComparison.OrdinalIgnoreCase))
            {
                _oneShotHotkey.Dispose();
                _oneShotHotkey = new GlobalHotkey(loaded.Hotkeys.OneShotRecord, _logger);
                _oneShotHotkey.Pressed += (_, _) => ToggleIfLicensed(AirClipFeature.OneShotRecording, () => _audioEngine.ToggleOneShotMode());
                if (_features.IsLicensed(AirClipFeature.OneShotRecording) && !_oneShotHotkey.Register())
                {
                    _tray.ShowBalloon("AirClip one-shot hotkey conflict", "Tray menu one-shot mode still works.", System.Windows.Forms.ToolTipIcon.Warning);
                }
            }

            if (!loaded.Hotkeys.SnapBackRecord.Equals(_config.Hotkeys.SnapBackRecord, StringComparison.OrdinalIgnoreCase))
            {
                _snapBackHotkey.Dispose();
                _snapBackHotkey = new GlobalHotkey(loaded.Hotkeys.SnapBackRecord, _logger);
                _snapBackHotkey.Pressed += (_, _) => ToggleIfLicensed(AirClipFeature.SnapBackRecording, () => _audioEngine.ToggleSnapBackRecording());
                if (_features.IsLicensed(AirClipFeature.SnapBackRecording) && !_snapBackHotkey.Register())
                {
                    _tray.ShowBalloon("AirClip snap-back hotkey conflict", "Tray menu snap-back recording still works.", System.Windows.Forms.ToolTipIcon.Warning);
                }
            }

            if (!loaded.Hotkeys.CueRecord.Equals(_config.Hotkeys.CueRecord, StringComparison.OrdinalIgnoreCase))
            {
                _cueHotkey.Dispose();
                _cueHotkey = new GlobalHotkey(loaded.Hotkeys.CueRecord, _logger);
                _cueHotkey.Pressed += (_, _) => ToggleIfLicensed(AirClipFeature.CueRecording, () => _audioEngine.ToggleCueRecording());
                if (_features.IsLicensed(AirClipFeature.CueRecording) && !_cueHotkey.Register())
                {
                    _tray.ShowBalloon("AirClip cue hotkey conflict", "Tray menu cue recording still works.", System.Windows.Forms.ToolTipIcon.Warning);
                }
            }

            var newConfig = LicensedConfig.Apply(loaded, _features);
            // This only decides whether to show the balloon. Audio and Recording are compared
            // after licence filtering and the other sections as loaded; the engine and tray
            // receive the new config either way.
            var engineChanged = newConfig.Audio != _config.Audio
                || newConfig.Recording != _config.Recording
                || loaded.AutoMode != _config.AutoMode
                || loaded.Hotkeys != _config.Hotkeys
                || loaded.App != _config.App;
            _config = newConfig;
            _audioEngine.ApplyConfig(_config);
            _tray.ApplyConfig(_config);
            _tray.UpdateStatus(_audioEngine.Status);
            if (engineChanged)
            {
                _tray.ShowBalloon("AirClip config", "Configuration reloaded.", System.Windows.Forms.ToolTipIcon.Info);
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Unable to reload config.", ex);
            _tray.ShowBalloon("AirClip config error", ex.Message, System.Windows.Forms.ToolTipIcon.Error);
        }
        finally
        {
            _isReloadingConfig = false;
        }
    }

    /// <summary>
    /// Keeps the pause hotkey registered only while the status can be paused and neither auto mode
    /// nor one-shot is armed. For example, Recording registers it, and Recording with AutoModeArmed
    /// unregisters it. A failed registration leaves the flag false, so the next status change tries
    /// again and warns again.
    /// </summary>
    private void UpdatePauseHotkeyRegistration(AirClipStatus status)
    {
        var pauseStateActive = status is AirClipStatus.Recording or AirClipStatus.Paused or AirClipStatus.AutoPaused or AirClipStatus.Armed
            or AirClipStatus.SnapBackRecording or AirClipStatus.CuePaused;
        if (pauseStateActive && !_audioEngine.AutoModeArmed && !_audioEngine.OneShotArmed)
        {
            if (!_pauseHotkeyRegistered)
            {
                _pauseHotkeyRegistered = _pauseHotkey.Register();
                if (!_pauseHotkeyRegistered)
                {
                    _tray.ShowBalloon("AirClip pause hotkey conflict", "Tray menu pause still works.", System.Windows.Forms.ToolTipIcon.Warning);
                }
            }
            return;
        }

        if (_pauseHotkeyRegistered)
        {
            _pauseHotkey.Unregister();
            _pauseHotkeyRegistered = false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The logger is disposed last, after every component that was given it.
            _hotkey.Dispose();
            _pauseHotkey.Dispose();
            _autoHotkey.Dispose();
            _oneShotHotkey.Dispose();
            _snapBackHotkey.Dispose();
            _cueHotkey.Dispose();
            _configReloadTimer.Dispose();
            _configWatcher?.Dispose();
            _uiDispatcher.Dispose();
            _commandServer.Dispose();
            _tray.Dispose();
            _audioEngine.Dispose();
            _logger.Dispose();
        }

        base.Dispose(disposing);
    }
}
