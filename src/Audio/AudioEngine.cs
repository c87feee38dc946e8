/*
 * Captures audio from a loopback or capture device, optionally mixes in a microphone, and turns
 * the stream into clips through RecordingManager under several trigger modes: manual, auto,
 * one-shot, snap-back and cue. When no microphone is active, each capture packet goes straight to
 * HandleCapturedBuffer. When a microphone is active, capture packets are only queued in
 * _loopbackBuffer, and each microphone packet pulls from that queue, mixes the two and feeds the
 * result to HandleCapturedBuffer. HandleCapturedBuffer either writes to the recording or fills the
 * rolling listening buffer that supplies pre-roll, then runs the auto and one-shot level
 * detectors. A capture failure stops any clip and starts a retry chain with growing delays until
 * Start succeeds or the engine is disposed.
 */
using System.Diagnostics;
using AirClip.Automation;
using AirClip.Config;
using AirClip.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AirClip.Audio;

/// <summary>
/// Public methods run on the caller's thread, while the data handlers run on whatever thread each
/// capture source raises them on. Mode flags, status and device names are therefore read and
/// written from both sides.
/// </summary>
internal sealed class AudioEngine : IDisposable
{
    /// <summary>
    /// Replaced as a whole record, never mutated. The mix paths read _config.Microphone on every
    /// packet, so a live gain or mute change takes effect from the next packet.
    /// </summary>
    private AppConfig _config;
    private readonly AppLogger _logger;
    /// <summary>
    /// The only writer of clip files. IsRecording on it is the gate that every start path checks
    /// before it starts another clip.
    /// </summary>
    private readonly RecordingManager _recordingManager;
    /// <summary>
    /// Rolling window of recent audio, filled while no clip is running or while a clip is paused.
    /// Its length is the largest of the two pre-roll settings and the snap-back window, so every
    /// consumer can take its snapshot from it.
    /// </summary>
    private readonly RollingAudioBuffer _listeningBuffer;
    private readonly SystemSoundsSuppressor _systemSoundsSuppressor;
    /// <summary>
    /// Guards status, mode flags, device-name strings, restart state and the mixed format that the
    /// public getters expose.
    /// </summary>
    private readonly object _syncRoot = new();
    /// <summary>
    /// Serialises writes to the recording and to the listening buffer against snap-back's
    /// snapshot-and-start, so no packet can land between the snapshot and the switch to live
    /// writing.
    /// </summary>
    private readonly object _captureFlowSyncRoot = new();
    /// <summary>
    /// The monitor device the user asked for. ChangeMonitorDevice can set it apart from config, and
    /// ApplyConfig compares against it rather than against the old config.
    /// </summary>
    private string _monitorDeviceName;
    /// <summary>
    /// "Armed" flags mean a mode is waiting for sound. "RecordingActive" flags mean that mode
    /// currently owns the open clip. "SilencePending" flags mean a quiet stretch inside that clip
    /// is being timed.
    /// </summary>
    private bool _autoModeArmed;
    private bool _autoRecordingActive;
    private bool _autoSilencePending;
    private bool _oneShotArmed;
    private bool _oneShotRecordingActive;
    private bool _oneShotSilencePending;
    private bool _snapBackRecordingActive;
    private bool _cueRecordingActive;
    /// <summary>
    /// Status to show when a paused clip resumes. It is null when the clip was never paused through
    /// TogglePauseRecording, as with a freshly armed cue clip.
    /// </summary>
    private AirClipStatus? _pausedLiveStatus;
    /// <summary>
    /// True only for the span of _recordingManager.Stop() inside StopAutoRecording and
    /// StopOneShotRecording, so the forwarded RecordingStopped event can report whether a level
    /// detector ended the clip.
    /// </summary>
    private bool _recordingStopIsAuto;
    /// <summary>
    /// Wall-clock times used only to measure clip length and silence length against MinClipSeconds
    /// and SilenceDurationSeconds.
    /// </summary>
    private DateTime _autoRecordingStartedAt;
    private DateTime _autoSilenceStartedAt;
    private DateTime _oneShotRecordingStartedAt;
    private DateTime _oneShotSilenceStartedAt;
    /// <summary>
    /// Stopwatch ticks of the last primary capture packet. Zero means no packet since Start, which
    /// the health log prints as "never".
    /// </summary>
    private long _lastPrimaryCaptureTimestamp;
    private long _lastMicrophoneCallbackTimestamp;
    /// <summary>
    /// Bytes handed to the recording for the current manual clip, including packets that arrive
    /// while paused. It is reset in StartRecording.
    /// </summary>
    private long _recordingBytesWritten;
    /// <summary>
    /// Counts primary capture callbacks. Only ShouldMicrophoneDriveCapture resets it, when it sees
    /// a primary-capture gap.
    /// </summary>
    private int _consecutiveLoopbackCallbacks;
    private bool _micDrivesActive;
    /// <summary>
    /// Null means no continuity is being tracked, so the next listening-buffer write cannot trigger
    /// a gap or silence clear.
    /// </summary>
    private long? _lastListeningBufferWriteTimestamp;
    private long? _listeningBufferSilenceStartedTimestamp;
    /// <summary>
    /// Set when snap-back starts. Live packets estimated to lie wholly before it are dropped, and a
    /// packet straddling it is trimmed. The first packet that reaches past it clears it.
    /// </summary>
    private long? _recordingLiveWriteBoundaryTimestamp;
    private IAudioCaptureSource? _captureSource;
    private IAudioCaptureSource? _microphoneSource;
    /// <summary>
    /// Linear amplitude, about -1 dBFS. Mixed samples with a magnitude above it are compressed by
    /// SoftLimit rather than passed through.
    /// </summary>
    private const float SoftLimitThreshold = 0.891f;
    /// <summary>
    /// Each holds at most one second and drops new data on overflow. They exist only while a
    /// microphone is running.
    /// </summary>
    private BufferedWaveProvider? _microphoneBuffer;
    private BufferedWaveProvider? _loopbackBuffer;
    /// <summary>
    /// IEEE float at the primary capture's sample rate and channel count while a microphone is
    /// mixed in, otherwise null. CurrentWaveFormatOrNull prefers it, so recording, listening buffer
    /// and level metering all switch format with the microphone.
    /// </summary>
    private WaveFormat? _mixedWaveFormat;
    private WasapiOut? _monitorOut;
    private BufferedWaveProvider? _monitorBuffer;
    private string _activeCaptureDeviceName = "Not started";
    private string _activeMicrophoneDeviceName = "Disabled";
    private string _activeMonitorDeviceName = "Not started";
    private string _captureFormatText = "Not started";
    private AirClipStatus _status;
    /// <summary>
    /// Negative infinity until the first packet is metered. It is updated on every packet whether
    /// or not auto mode is armed, so it serves as a live level reading.
    /// </summary>
    private double _lastRmsDb = double.NegativeInfinity;
    private bool _disposed;
    /// <summary>
    /// _restartPending lets only one retry chain exist at a time. Start clears it once capture is
    /// running again.
    /// </summary>
    private bool _restartPending;
    private int _restartAttempt;
    /// <summary>
    /// Throttles the clipping warning to one every five seconds.
    /// </summary>
    private DateTime _lastClippingWarning = DateTime.MinValue;

    public event EventHandler<AirClipStatus>? StatusChanged;
    public event EventHandler<RecordingStoppedEventArgs>? RecordingStopped;
    public event EventHandler<AutoModeChangedEventArgs>? AutoModeChanged;
    public event EventHandler<AutoModeChangedEventArgs>? OneShotModeChanged;

    public AudioEngine(AppConfig config, AppLogger logger)
    {
        _config = config;
        _logger = logger;
        _recordingManager = new RecordingManager(config.Recording, logger);
        _listeningBuffer = new RollingAudioBuffer(GetListeningWindowMilliseconds(config));
        _systemSoundsSuppressor = new SystemSoundsSuppressor(logger);
        _monitorDeviceName = config.Audio.MonitorDevice;
        // The flag is read when the manager raises its event, so IsAuto is true only if that event
        // is raised during the window in which StopAutoRecording or StopOneShotRecording holds the
        // flag set.
        _recordingManager.RecordingStopped += (_, args) =>
            RecordingStopped?.Invoke(this, new RecordingStoppedEventArgs(args.FilePath, args.Duration, args.FileSize, _recordingStopIsAuto));
    }

    /// <summary>
    /// Each getter below takes _syncRoot so that callers on other threads see a value written under
    /// the same lock.
    /// </summary>
    public AirClipStatus Status
    {
        get
        {
            lock (_syncRoot)
            {
                return _status;
            }
        }
    }

    public string ActiveCaptureDeviceName
    {
        get
        {
            lock (_syncRoot)
            {
                return _activeCaptureDeviceName;
            }
        }
    }

    public string RequestedMonitorDeviceName
    {
        get
        {
            lock (_syncRoot)
            {
                return _monitorDeviceName;
            }
        }
    }

    public string ActiveMonitorDeviceName
    {
        get
        {
            lock (_syncRoot)
            {
                return _activeMonitorDeviceName;
            }
        }
    }

    public string ActiveMicrophoneDeviceName
    {
        get
        {
            lock (_syncRoot)
            {
                return _activeMicrophoneDeviceName;
            }
        }
    }

    public string CaptureFormatText
    {
        get
        {
            lock (_syncRoot)
            {
                return _captureFormatText;
            }
        }
    }

    public bool AutoModeArmed
    {
        get
        {
            lock (_syncRoot)
            {
                return _autoModeArmed;
            }
        }
    }

    public bool AutoRecordingActive
    {
        get
        {
            lock (_syncRoot)
            {
                return _autoRecordingActive;
            }
        }
    }

    public bool OneShotArmed
    {
        get
        {
            lock (_syncRoot)
            {
                return _oneShotArmed;
            }
        }
    }

    public bool OneShotRecordingActive
    {
        get
        {
            lock (_syncRoot)
            {
                return _oneShotRecordingActive;
            }
        }
    }

    /// <summary>
    /// Read straight from the manager without taking _syncRoot.
    /// </summary>
    public bool IsPaused => _recordingManager.IsPaused;

    public bool SnapBackRecordingActive
    {
        get
        {
            lock (_syncRoot)
            {
                return _snapBackRecordingActive;
            }
        }
    }

    public bool CueRecordingActive
    {
        get
        {
            lock (_syncRoot)
            {
                return _cueRecordingActive;
            }
        }
    }

    /// <summary>
    /// True from creation of the microphone source until StopMicrophone clears it. A failed
    /// microphone start also clears it.
    /// </summary>
    public bool MicrophoneActive
    {
        get
        {
            lock (_syncRoot)
            {
                return _microphoneSource is not null;
            }
        }
    }

    public double LastRmsDb
    {
        get
        {
            lock (_syncRoot)
            {
                return _lastRmsDb;
            }
        }
    }

    /// <summary>
    /// Stop is always accepted. Auto and OneShot are accepted only from plain Monitoring status, so
    /// sending Auto while auto is already armed (status AutoArmed) returns the busy error instead
    /// of re-arming.
    /// </summary>
    public AutomationCommandResult ExecuteAutomationCommand(AutomationCommand command)
    {
        if (command == AutomationCommand.None)
        {
            return AutomationCommandResult.Error("No automation command specified");
        }

        if (command == AutomationCommand.Stop)
        {
            StopAutomationCommand();
            return AutomationCommandResult.Ok("Stopped");
        }

        if (Status != AirClipStatus.Monitoring)
        {
            return AutomationCommandResult.Error($"AirClip is busy: {Status}");
        }

        if (command == AutomationCommand.Auto)
        {
            SetAutoMode(true);
            return AutomationCommandResult.Ok("Auto armed");
        }

        if (command == AutomationCommand.OneShot)
        {
            SetOneShotMode(true);
            return AutomationCommandResult.Ok("OneShot armed");
        }

        return AutomationCommandResult.Error($"Unsupported command: {command}");
    }

    /// <summary>
    /// Order matters here. Handlers are attached and the microphone, monitor and listening buffer
    /// are set up before _captureSource.Start(), so the first packet finds its buffers and the
    /// final format. A missing device makes CreateCaptureSource throw before anything starts, and
    /// that exception leaves this method.
    /// </summary>
    public void Start()
    {
        _logger.Info($"CaptureMode={_config.Audio.CaptureMode}");

        _captureSource = CreateCaptureSource();
        // Resets the health log's primary-capture timestamp to "never" for the new source.
        _lastPrimaryCaptureTimestamp = 0;
        lock (_syncRoot)
        {
            _activeCaptureDeviceName = _captureSource.DeviceName;
        }
        _captureSource.DataAvailable += CaptureOnDataAvailable;
        _captureSource.RecordingStopped += CaptureOnRecordingStopped;
        // Must run before the listening buffer is configured, because a running microphone
        // switches CurrentWaveFormat to the float mixed format.
        StartMicrophoneIfEnabled(_captureSource.WaveFormat);

        // The monitor replays raw capture-format packets to a playback device. This happens only
        // in VBCable mode with EnableMonitor set.
        if (_config.Audio.CaptureMode == CaptureMode.VBCable && _config.Audio.EnableMonitor)
        {
            StartMonitor(_captureSource.WaveFormat, _monitorDeviceName);
        }
        else
        {
            lock (_syncRoot)
            {
                _activeMonitorDeviceName = _config.Audio.CaptureMode == CaptureMode.Loopback
                    ? "Not used in Loopback mode"
                    : "Disabled";
            }
        }

        // Configured after the microphone step, so the buffer stores packets in the format
        // HandleCapturedBuffer will actually receive.
        _listeningBuffer.Configure(CurrentWaveFormat());
        _logger.Info($"Listening buffer: {_listeningBuffer.WindowMilliseconds} ms");
        lock (_syncRoot)
        {
            _captureFormatText = CurrentWaveFormat().ToString();
        }
        _logger.Info($"Capture format: {_captureSource.WaveFormat}");
        if (_mixedWaveFormat is not null)
        {
            _logger.Info($"Mixed recording format: {_mixedWaveFormat}");
        }

        _captureSource.Start();
        _logger.Info(_config.Audio.CaptureMode == CaptureMode.Loopback
            ? "Loopback capture started"
            : "Monitoring started");
        // Reaching this point means capture is running, so the retry chain is ended and the next
        // interruption may schedule a new one.
        lock (_syncRoot)
        {
            _restartPending = false;
            _restartAttempt = 0;
        }
        // GetIdleStatus keeps an armed auto or one-shot mode visible after a restart instead of
        // falling back to Monitoring.
        SetStatus(GetIdleStatus());
    }

    /// <summary>
    /// A change smaller than 0.001 dB is ignored and not logged. Otherwise only the microphone part
    /// of the config record is swapped, and the next mixed packet picks up the new linear gain.
    /// </summary>
    public void SetMicrophoneGainDb(double dB)
    {
        lock (_syncRoot)
        {
            if (Math.Abs(_config.Microphone.MicrophoneGainDb - dB) < 0.001) return;
            _config = _config with { Microphone = _config.Microphone with { MicrophoneGainDb = dB } };
        }
        _logger.Info($"Microphone gain set live to {dB:+0.0;-0.0;0} dB.");
    }

    /// <summary>
    /// Muting sets the mix gain to zero on the next packet. The microphone keeps running, so it
    /// still paces the mix when it drives capture.
    /// </summary>
    public void SetMicrophoneMuted(bool muted)
    {
        lock (_syncRoot)
        {
            if (_config.Microphone.Muted == muted) return;
            _config = _config with { Microphone = _config.Microphone with { Muted = muted } };
        }
        _logger.Info($"Microphone {(muted ? "muted" : "unmuted")} live.");
    }

    /// <summary>
    /// Every "changed" flag is computed against the old settings before _config is replaced. A
    /// capture change restarts everything, which also rebuilds microphone and monitor, so that path
    /// returns early. Otherwise the microphone, listening window, sound suppression and monitor are
    /// updated in place.
    /// </summary>
    public void ApplyConfig(AppConfig config)
    {
        var captureSettingsChanged =
            config.Audio.CaptureMode != _config.Audio.CaptureMode
            || !config.Audio.CaptureDevice.Equals(_config.Audio.CaptureDevice, StringComparison.OrdinalIgnoreCase)
            || !config.Audio.LoopbackDevice.Equals(_config.Audio.LoopbackDevice, StringComparison.OrdinalIgnoreCase);
        var monitorSettingsChanged =
            !config.Audio.MonitorDevice.Equals(_monitorDeviceName, StringComparison.OrdinalIgnoreCase);
        var monitorEnabledChanged = config.Audio.EnableMonitor != _config.Audio.EnableMonitor;
        var systemSoundSettingsChanged = config.Audio.SuppressSystemSoundsWhileRecording != _config.Audio.SuppressSystemSoundsWhileRecording;
        var microphoneSettingsChanged =
            config.Microphone.IncludeMicrophone != _config.Microphone.IncludeMicrophone
            || !config.Microphone.MicrophoneDevice.Equals(_config.Microphone.MicrophoneDevice, StringComparison.OrdinalIgnoreCase);

        _logger.Info("Reloading audio settings.");

        // Closes the running clip while the old format and devices are still in place. A restart
        // or microphone change would otherwise switch format under an open file.
        if (_recordingManager.IsRecording)
        {
            _logger.Warn("Stopping active recording before applying reloaded config.");
            StopRecording();
        }

        // Assigned before Restart, because Start and its helpers read devices and modes from
        // _config.
        _config = config;
        _monitorDeviceName = config.Audio.MonitorDevice;
        _recordingManager.UpdateConfig(config.Recording);

        if (captureSettingsChanged)
        {
            _logger.Warn("Capture source settings changed. Restarting audio engine.");
            // Buffered audio is in the old source's format and must not become pre-roll for a clip
            // in the new one.
            ClearListeningBuffer();
            Restart();
            return;
        }

        if (microphoneSettingsChanged)
        {
            _logger.Info("Microphone source settings changed.");

            // StartMicrophoneIfEnabled stops any existing microphone first, so a device change is
            // handled as stop-then-start.
            if (_captureSource is not null && config.Microphone.IncludeMicrophone)
            {
                StartMicrophoneIfEnabled(_captureSource.WaveFormat);
            }
            else
            {
                StopMicrophone();
            }
        }

        // Runs after the microphone step, because starting or stopping the microphone changes the
        // format the buffer must hold.
        _listeningBuffer.Update(GetListeningWindowMilliseconds(config), CurrentWaveFormatOrNull());
        _logger.Info($"Listening buffer: {_listeningBuffer.WindowMilliseconds} ms");

        if (systemSoundSettingsChanged)
        {
            UpdateSystemSoundSuppression();
        }

        // Only VBCable mode has a monitor. Toggling EnableMonitor rebuilds or removes it through
        // the same path as a device change.
        if (_config.Audio.CaptureMode == CaptureMode.VBCable && (monitorSettingsChanged || monitorEnabledChanged))
        {
            ChangeMonitorDevice(config.Audio.MonitorDevice);
        }
    }

    /// <summary>
    /// The timestamp is taken before anything else, so the manual clip's pre-roll is anchored to
    /// the key press. wasRecording is read before disarming, because disarming auto or one-shot
    /// stops any clip those modes own; in that case the press only ends that clip rather than also
    /// starting a manual one.
    /// </summary>
    public void ToggleRecording()
    {
        var requestTimestamp = Stopwatch.GetTimestamp();
        var wasRecording = _recordingManager.IsRecording;

        if (_autoModeArmed)
        {
            _logger.Info("Manual recording requested. Disabling auto mode.");
            SetAutoMode(false);
            if (wasRecording) return;
        }

        if (_oneShotArmed)
        {
            _logger.Info("Manual recording requested. Cancelling one-shot mode.");
            SetOneShotMode(false);
            if (wasRecording) return;
        }

        // Reached with a manual, snap-back or cue clip running, or with none. The toggle stops the
        // first three.
        if (_recordingManager.IsRecording)
        {
            StopRecording();
            return;
        }

        StartRecording(requestTimestamp);
    }

    /// <summary>
    /// Also reachable without ToggleRecording. While a snap-back or cue clip is running, a start
    /// request acts as a stop. Any failure, including a stopped capture source, leaves status Error
    /// and restores system sounds when nothing else needs them suppressed.
    /// </summary>
    public void StartRecording(long? requestTimestamp = null)
    {
        var startRequestTimestamp = requestTimestamp ?? Stopwatch.GetTimestamp();

        try
        {
            var wasRecording = _recordingManager.IsRecording;

            if (_autoModeArmed)
            {
                _logger.Info("Manual recording requested. Disabling auto mode.");
                SetAutoMode(false);
                if (wasRecording) return;
            }

            if (_oneShotArmed)
            {
                _logger.Info("Manual recording requested. Cancelling one-shot mode.");
                SetOneShotMode(false);
                if (wasRecording) return;
            }

            if (_snapBackRecordingActive)
            {
                _logger.Info("Manual recording requested while snap-back recording is active; stopping snap-back.");
                StopRecording();
                return;
            }

            if (_cueRecordingActive)
            {
                _logger.Info("Manual recording requested while cue recording is active; stopping cue recording.");
                StopRecording();
                return;
            }

            if (_captureSource is null)
            {
                throw new InvalidOperationException("Audio capture is not running.");
            }

            SuppressSystemSoundsIfEnabled();
            // The pre-roll of PreRollMilliseconds is anchored to the request time, not to when the
            // start runs, so work between the key press and this call is not lost.
            var preRoll = _listeningBuffer.SnapshotSince(startRequestTimestamp
                - (long)Math.Round(Math.Max(0, _config.Recording.PreRollMilliseconds) / 1000d * Stopwatch.Frequency));
            // Worked example for the snapshot above: with PreRollMilliseconds 500 and a
            // Stopwatch.Frequency of 10,000,000, the snapshot takes audio captured from 5,000,000
            // ticks before the request. A negative setting is clamped to zero, which gives a
            // snapshot from the request time onward.
            _recordingManager.Start(CurrentWaveFormat(), preRoll);
            var startDelayMilliseconds = Stopwatch.GetElapsedTime(startRequestTimestamp).TotalMilliseconds;
            _logger.Info($"Manual recording arm delay: {startDelayMilliseconds:0.0} ms anchoredPreRollChunks={preRoll.Count}");
            LogPipelineHealth("recording start");
            // Counts this clip's bytes only. StopRecording logs the total.
            Interlocked.Exchange(ref _recordingBytesWritten, 0);
            // Cleared after the snapshot, so the same audio cannot be reused as pre-roll for a
            // later clip. From here on, packets go to the recording rather than to the buffer.
            ClearListeningBuffer();
            _autoRecordingActive = false;
            _snapBackRecordingActive = false;
            _cueRecordingActive = false;
            SetStatus(AirClipStatus.Recording);
        }
        catch (Exception ex)
        {
            _logger.Error("Unable to start recording.", ex);
            RestoreSystemSoundsIfIdle();
            SetStatus(AirClipStatus.Error);
        }
    }

    /// <summary>
    /// Ends whichever clip is running and cancels one-shot mode. Auto mode stays armed, so
    /// GetIdleStatus can return AutoArmed afterwards. _oneShotArmed is read before it is cleared so
    /// the cancel event fires only if one-shot had been armed.
    /// </summary>
    public void StopRecording()
    {
        var endedOneShotMode = _oneShotArmed;
        var bytesWritten = Interlocked.Read(ref _recordingBytesWritten);
        _logger.Info($"Recording stop requested: bytes written during this clip = {bytesWritten}");
        LogPipelineHealth("recording stop");
        _recordingStopIsAuto = false;
        _recordingManager.Stop();
        ClearListeningBuffer();
        _autoRecordingActive = false;
        _autoSilencePending = false;
        _oneShotArmed = false;
        _oneShotRecordingActive = false;
        _oneShotSilencePending = false;
        _snapBackRecordingActive = false;
        _cueRecordingActive = false;
        _pausedLiveStatus = null;
        // Cleared so a leftover snap-back boundary cannot drop the opening packets of the next
        // clip.
        _recordingLiveWriteBoundaryTimestamp = null;
        if (endedOneShotMode)
        {
            OneShotModeChanged?.Invoke(this, new AutoModeChangedEventArgs(false));
        }
        RestoreSystemSoundsIfIdle();
        SetStatus(GetIdleStatus());
    }

    /// <summary>
    /// Builds a clip from the last SnapBackSeconds of the listening buffer and then continues live.
    /// An empty buffer logs a warning and returns before suppressing sounds or opening a file.
    /// </summary>
    private void StartSnapBackRecording()
    {
        try
        {
            var wasRecording = _recordingManager.IsRecording;

            if (_autoModeArmed)
            {
                _logger.Info("SnapBack: disabling auto mode.");
                SetAutoMode(false);
                if (wasRecording) return;
            }

            if (_oneShotArmed)
            {
                _logger.Info("SnapBack: cancelling one-shot mode.");
                SetOneShotMode(false);
                if (wasRecording) return;
            }

            if (_recordingManager.IsRecording)
            {
                _logger.Warn("SnapBack: cannot start while another recording is active.");
                return;
            }

            if (_captureSource is null)
            {
                throw new InvalidOperationException("Audio capture is not running.");
            }

            // Holding the capture-flow lock stops HandleCapturedBuffer from adding a packet to the
            // buffer between the snapshot and the manager's Start.
            lock (_captureFlowSyncRoot)
            {
                // SnapBackSeconds below 1 is treated as 1, so 0 gives a 1000 ms window and 30
                // gives 30000 ms.
                var windowMs = Math.Max(1, _config.Recording.SnapBackSeconds) * 1000;
                var preRoll = _listeningBuffer.SnapshotLast(windowMs);
                if (preRoll.Count == 0)
                {
                    _logger.Warn("SnapBack: buffer is empty, nothing to snap back to.");
                    return;
                }

                // Taken after the snapshot. WriteRecordingBuffer uses it to decide how much of
                // each following live packet to keep.
                var boundaryTimestamp = Stopwatch.GetTimestamp();
                SuppressSystemSoundsIfEnabled();
                _recordingManager.Start(CurrentWaveFormat(), preRoll);
                _recordingLiveWriteBoundaryTimestamp = boundaryTimestamp;
                _logger.Info($"SnapBack: recording started windowSeconds={_config.Recording.SnapBackSeconds} chunks={preRoll.Count}");
                ClearListeningBuffer();
                _snapBackRecordingActive = true;
                _cueRecordingActive = false;
                _autoRecordingActive = false;
            }
            // Set outside the capture-flow lock, so status handlers never run while packet writing
            // is blocked.
            SetStatus(AirClipStatus.SnapBackRecording);
        }
        catch (Exception ex)
        {
            _logger.Error("SnapBack: unable to start recording.", ex);
            RestoreSystemSoundsIfIdle();
            SetStatus(AirClipStatus.Error);
        }
    }

    public void ToggleAutoMode() => SetAutoMode(!AutoModeArmed);

    public void ToggleOneShotMode() => SetOneShotMode(!OneShotArmed);

    /// <summary>
    /// A second press ends snap-back through the common stop path. A press while another clip is
    /// running is refused inside StartSnapBackRecording.
    /// </summary>
    public void ToggleSnapBackRecording()
    {
        if (_snapBackRecordingActive)
        {
            StopRecording();
            return;
        }
        StartSnapBackRecording();
    }

    public void ToggleCueRecording()
    {
        if (_cueRecordingActive)
        {
            StopRecording();
            return;
        }
        StartCueRecording();
    }

    /// <summary>
    /// Opens a clip with no pre-roll and pauses it at once. While paused, HandleCapturedBuffer
    /// keeps feeding the listening buffer, so the first resume can prepend
    /// CueResumePreRollMilliseconds of audio. Status is set before the optional 1.5 s wait, and the
    /// buffer is cleared again after it, discarding whatever arrived during the wait.
    /// </summary>
    private void StartCueRecording()
    {
        try
        {
            var wasRecording = _recordingManager.IsRecording;
            if (_autoModeArmed)
            {
                _logger.Info("Cue: disabling auto mode.");
                SetAutoMode(false);
                if (wasRecording) return;
            }
            if (_oneShotArmed)
            {
                _logger.Info("Cue: cancelling one-shot mode.");
                SetOneShotMode(false);
                if (wasRecording) return;
            }
            if (_recordingManager.IsRecording)
            {
                _logger.Warn("Cue: cannot start while another recording is active.");
                return;
            }
            if (_captureSource is null)
            {
                throw new InvalidOperationException("Audio capture is not running.");
            }
            // Arm in paused state with no buffered pre-roll.
            _recordingManager.Start(CurrentWaveFormat(), Array.Empty<byte[]>());
            _recordingManager.SetPaused(true);
            ClearListeningBuffer();
            _cueRecordingActive = true;
            _snapBackRecordingActive = false;
            _autoRecordingActive = false;
            _logger.Info($"Cue: recording armed paused resumePreRollMs={_config.Recording.CueResumePreRollMilliseconds}");
            SetStatus(AirClipStatus.CuePaused);
            AllowNotificationSoundBeforeSuppression();
            SuppressSystemSoundsIfEnabled();
            ClearListeningBuffer();
        }
        catch (Exception ex)
        {
            _logger.Error("Cue: unable to start recording.", ex);
            RestoreSystemSoundsIfIdle();
            SetStatus(AirClipStatus.Error);
        }
    }

    /// <summary>
    /// Applies only to manual, snap-back and cue clips, because the level detectors own auto and
    /// one-shot clips. Resuming writes the last CueResumePreRollMilliseconds of listening-buffer
    /// audio before live writing restarts. For example, a setting of 300 writes the final 300 ms
    /// heard while paused.
    /// </summary>
    public void TogglePauseRecording()
    {
        if (!_recordingManager.IsRecording)
        {
            _logger.Info("Pause requested but no recording is active.");
            return;
        }

        if (_autoRecordingActive || _oneShotRecordingActive)
        {
            _logger.Info("Pause requested but pause applies only to live recording modes.");
            return;
        }

        if (_recordingManager.IsPaused)
        {
            var preRollMilliseconds = Math.Max(0, _config.Recording.CueResumePreRollMilliseconds);
            if (preRollMilliseconds > 0)
            {
                var preRoll = _listeningBuffer.SnapshotLast(preRollMilliseconds);
                _recordingManager.WriteBuffered(preRoll);
                _logger.Info($"Live recording resume pre-roll: {preRollMilliseconds} ms chunks={preRoll.Count}");
            }
            _recordingManager.SetPaused(false);
            // A freshly armed cue clip has no stored status and snap-back is off, so its first
            // resume shows Recording.
            SetStatus(_pausedLiveStatus ?? (_snapBackRecordingActive ? AirClipStatus.SnapBackRecording : AirClipStatus.Recording));
            _pausedLiveStatus = null;
            // Cleared so the next pause's resume pre-roll holds only audio from that pause.
            ClearListeningBuffer();
        }
        else
        {
            // A paused cue clip resumes as Recording, and a paused snap-back clip resumes as
            // SnapBackRecording. Status shows CuePaused or Paused to match.
            _pausedLiveStatus = _cueRecordingActive
                ? AirClipStatus.Recording
                : (_snapBackRecordingActive ? AirClipStatus.SnapBackRecording : AirClipStatus.Recording);
            _recordingManager.SetPaused(true);
            // Clearing at pause time makes the resume pre-roll start no earlier than the pause.
            ClearListeningBuffer();
            SetStatus(_cueRecordingActive ? AirClipStatus.CuePaused : AirClipStatus.Paused);
        }
    }

    /// <summary>
    /// Performs one action per call, in priority order. Disarming auto or one-shot also ends a clip
    /// that mode owns, so a second Stop is needed to end, for example, a manual clip started after
    /// those modes were off.
    /// </summary>
    private void StopAutomationCommand()
    {
        if (_autoModeArmed)
        {
            SetAutoMode(false);
            return;
        }

        if (_oneShotArmed)
        {
            SetOneShotMode(false);
            return;
        }

        if (_snapBackRecordingActive)
        {
            StopRecording();
            return;
        }

        if (_cueRecordingActive)
        {
            StopRecording();
            return;
        }

        if (_recordingManager.IsRecording)
        {
            StopRecording();
        }
    }

    /// <summary>
    /// Enabling goes through ArmAutoMode's checks. Disabling clears the flags under the same lock
    /// StartAutoRecording uses, ends an auto clip that is running, and falls back to Monitoring
    /// only when no other clip keeps the recorder busy.
    /// </summary>
    public void SetAutoMode(bool enabled)
    {
        if (enabled)
        {
            ArmAutoMode();
            return;
        }

        lock (_syncRoot)
        {
            if (!_autoModeArmed)
            {
                return;
            }

            _autoModeArmed = false;
            _autoSilencePending = false;
        }

        if (_autoRecordingActive)
        {
            _logger.Info("Auto: disabled while recording; stopping current auto recording.");
            StopAutoRecording();
        }

        _logger.Info("Auto: disabled");
        RestoreSystemSoundsIfIdle();
        AutoModeChanged?.Invoke(this, new AutoModeChangedEventArgs(false));
        if (!_recordingManager.IsRecording)
        {
            SetStatus(AirClipStatus.Monitoring);
        }
    }

    /// <summary>
    /// Refused while a clip not owned by auto mode is running. One-shot is disarmed first so the
    /// two detectors never share a clip. The flag is set last, after the optional 1.5 s wait and a
    /// buffer clear, so packets during the wait cannot trigger a clip and the first auto pre-roll
    /// contains only audio heard after arming.
    /// </summary>
    private void ArmAutoMode()
    {
        if (_recordingManager.IsRecording && !_autoRecordingActive)
        {
            _logger.Warn("Auto: cannot arm while manual recording is active.");
            return;
        }

        if (_oneShotArmed)
        {
            _logger.Info("Auto: disabling one-shot mode.");
            SetOneShotMode(false);
        }

        lock (_syncRoot)
        {
            if (_autoModeArmed)
            {
                return;
            }
        }

        _logger.Info("Auto: arming");
        AutoModeChanged?.Invoke(this, new AutoModeChangedEventArgs(true));
        AllowNotificationSoundBeforeSuppression();
        SuppressSystemSoundsIfEnabled();
        ClearListeningBuffer();

        lock (_syncRoot)
        {
            _autoModeArmed = true;
            _autoSilencePending = false;
        }

        _logger.Info("Auto: armed");
        SetStatus(AirClipStatus.AutoArmed);
    }

    /// <summary>
    /// If a one-shot clip is running, StopOneShotRecording raises the cancel event and sets
    /// Monitoring itself, so this method returns early instead of repeating both.
    /// </summary>
    public void SetOneShotMode(bool enabled)
    {
        if (enabled)
        {
            ArmOneShotMode();
            return;
        }

        lock (_syncRoot)
        {
            if (!_oneShotArmed)
            {
                return;
            }

            _oneShotArmed = false;
            _oneShotSilencePending = false;
        }

        if (_oneShotRecordingActive)
        {
            _logger.Info("OneShot: cancelled while recording; stopping current one-shot recording.");
            StopOneShotRecording();
            return;
        }

        _logger.Info("OneShot: disabled");
        RestoreSystemSoundsIfIdle();
        OneShotModeChanged?.Invoke(this, new AutoModeChangedEventArgs(false));
        if (!_recordingManager.IsRecording)
        {
            SetStatus(AirClipStatus.Monitoring);
        }
    }

    /// <summary>
    /// Mirror of ArmAutoMode: refused during a clip that one-shot does not own, disarms auto, and
    /// sets the flag only after the wait and buffer clear.
    /// </summary>
    private void ArmOneShotMode()
    {
        if (_recordingManager.IsRecording && !_oneShotRecordingActive)
        {
            _logger.Warn("OneShot: cannot arm while manual recording is active.");
            return;
        }

        if (_autoModeArmed)
        {
            _logger.Info("OneShot: disabling auto mode.");
            SetAutoMode(false);
        }

        lock (_syncRoot)
        {
            if (_oneShotArmed)
            {
                return;
            }
        }

        _logger.Info("OneShot: arming");
        OneShotModeChanged?.Invoke(this, new AutoModeChangedEventArgs(true));
        AllowNotificationSoundBeforeSuppression();
        SuppressSystemSoundsIfEnabled();
        ClearListeningBuffer();

        lock (_syncRoot)
        {
            _oneShotArmed = true;
            _oneShotSilencePending = false;
        }

        _logger.Info("OneShot: armed");
        SetStatus(AirClipStatus.OneShotWaiting);
    }

    /// <summary>
    /// The returned devices are discarded. Only the finders' own effects, such as anything they
    /// write through the logger passed to them, remain.
    /// </summary>
    public void ShowDevices()
    {
        _ = AudioDeviceFinder.FindLoopbackDevice(_config.Audio.LoopbackDevice, _logger);
        _ = AudioDeviceFinder.FindCaptureDevice(_config.Audio.CaptureDevice, _logger);
        _ = AudioDeviceFinder.FindMicrophoneDevice(_config.Microphone.MicrophoneDevice, _logger);
        _ = AudioDeviceFinder.FindPlaybackDevice(_monitorDeviceName, _logger);
    }

    /// <summary>
    /// Runs entirely under _syncRoot. An existing monitor is always torn down first. With
    /// EnableMonitor off, or no capture running, it stays down, and StopMonitor's label stands.
    /// </summary>
    public void ChangeMonitorDevice(string monitorDeviceName)
    {
        lock (_syncRoot)
        {
            _monitorDeviceName = monitorDeviceName;
            StopMonitor();

            if (_config.Audio.CaptureMode == CaptureMode.Loopback)
            {
                _activeMonitorDeviceName = "Not used in Loopback mode";
                return;
            }

            if (!_config.Audio.EnableMonitor || _captureSource is null)
            {
                return;
            }

            StartMonitor(_captureSource.WaveFormat, _monitorDeviceName);
        }
    }

    /// <summary>
    /// Used only after a capture-settings change. The retry path performs the same two steps on a
    /// thread-pool thread.
    /// </summary>
    private void Restart()
    {
        StopCaptureAndMonitor();
        Start();
    }

    /// <summary>
    /// A missing device leaves capture and recording running without a monitor. The playback queue
    /// holds max(BufferMilliseconds × 10, 1000) ms: 50 gives 1000 ms and 200 gives 2000 ms.
    /// Overflow drops incoming data instead of throwing in the capture callback.
    /// </summary>
    private void StartMonitor(WaveFormat captureFormat, string monitorDeviceName)
    {
        var device = AudioDeviceFinder.FindPlaybackDevice(monitorDeviceName, _logger);
        if (device is null)
        {
            _logger.Warn("No monitor playback device found. Recording can still work.");
            lock (_syncRoot)
            {
                _activeMonitorDeviceName = "None";
            }
            return;
        }

        _logger.Info($"MonitorDevice matched: {device.FriendlyName}");
        lock (_syncRoot)
        {
            _activeMonitorDeviceName = device.FriendlyName;
        }

        _monitorBuffer = new BufferedWaveProvider(captureFormat)
        {
            BufferDuration = TimeSpan.FromMilliseconds(Math.Max(_config.Audio.BufferMilliseconds * 10, 1000)),
            DiscardOnBufferOverflow = true
        };

        var sampleProvider = _monitorBuffer.ToSampleProvider();
        // MonitorVolume is a percentage clamped to 0–100. For example, 80 becomes gain 0.8, and
        // anything at 100 skips the volume stage entirely.
        var monitorGain = Math.Clamp(_config.Audio.MonitorVolume, 0, 100) / 100f;
        if (monitorGain < 0.999f)
        {
            sampleProvider = new VolumeSampleProvider(sampleProvider)
            {
                Volume = monitorGain
            };
        }

        // Shared mode with the configured latency in milliseconds. The third argument turns off
        // event-driven buffering.
        _monitorOut = new WasapiOut(
            device,
            AudioClientShareMode.Shared,
            false,
            _config.Audio.BufferMilliseconds);
        _monitorOut.Init(sampleProvider);
        _monitorOut.Play();
    }

    /// <summary>
    /// The buffer reference is dropped before playback stops, so the capture callback's next
    /// snapshot of _monitorBuffer finds null and stops feeding it.
    /// </summary>
    private void StopMonitor()
    {
        _monitorBuffer = null;
        _monitorOut?.Stop();
        _monitorOut?.Dispose();
        _monitorOut = null;
        _activeMonitorDeviceName = _config.Audio.EnableMonitor ? "None" : "Disabled";
    }

    /// <summary>
    /// The monitor always receives the raw capture packet, never the microphone mix. With a
    /// microphone running, this packet is only queued for MixLoopbackIntoMicPacket, and microphone
    /// callbacks pace the pipeline.
    /// </summary>
    private void CaptureOnDataAvailable(object? sender, WaveInEventArgs e)
    {
        BufferedWaveProvider? monitorBuffer;
        lock (_syncRoot)
        {
            monitorBuffer = _monitorBuffer;
        }

        monitorBuffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
        _lastPrimaryCaptureTimestamp = Stopwatch.GetTimestamp();
        _consecutiveLoopbackCallbacks++;

        if (_microphoneSource is not null)
        {
            _loopbackBuffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
            return;
        }

        HandleCapturedBuffer(new CapturedBuffer(e.Buffer, e.BytesRecorded));
    }

    /// <summary>
    /// Empty packets, such as those a failed mix returns, are ignored. Writing happens under the
    /// capture-flow lock. The level detectors run after the lock is released, because they may
    /// start or stop clips, and snap-back's start takes that lock as well.
    /// </summary>
    private void HandleCapturedBuffer(CapturedBuffer captureBuffer)
    {
        if (captureBuffer.Count <= 0)
        {
            return;
        }

        lock (_captureFlowSyncRoot)
        {
            if (_recordingManager.IsRecording)
            {
                Interlocked.Add(ref _recordingBytesWritten, captureBuffer.Count);
                WriteRecordingBuffer(captureBuffer.Buffer, 0, captureBuffer.Count);
                // While a clip is paused the packet is still handed to the recording, and the
                // listening buffer is also fed so a resume has pre-roll to prepend.
                if (_recordingManager.IsPaused)
                {
                    AddToListeningBuffer(captureBuffer.Buffer, 0, captureBuffer.Count);
                }
            }
            else
            {
                AddToListeningBuffer(captureBuffer.Buffer, 0, captureBuffer.Count);
            }
        }

        // Both detectors meter the same packet. Each returns at once unless its mode is armed,
        // although ProcessAutoMode still updates LastRmsDb.
        ProcessAutoMode(captureBuffer.Buffer, 0, captureBuffer.Count);
        ProcessOneShotMode(captureBuffer.Buffer, 0, captureBuffer.Count);
    }

    /// <summary>
    /// Without a snap-back boundary, packets are written whole. With one, the packet's span is
    /// estimated as ending now and lasting byteCount at the format's byte rate. A span ending at or
    /// before the boundary is dropped, one starting at or after it is written whole, and one
    /// straddling it is trimmed. For example, a 3840-byte packet of 48 kHz stereo float (10 ms)
    /// whose start is 4 ms before the boundary loses its first 1536 bytes and writes 2304.
    /// </summary>
    private void WriteRecordingBuffer(byte[] buffer, int offset, int count)
    {
        if (_captureSource is null || count <= 0)
        {
            return;
        }

        if (_recordingLiveWriteBoundaryTimestamp is not long boundaryTimestamp)
        {
            _recordingManager.Write(buffer, offset, count);
            return;
        }

        var endTimestamp = Stopwatch.GetTimestamp();
        var captureFormat = CurrentWaveFormat();
        var startTimestamp = CalculateStartTimestamp(endTimestamp, count, captureFormat);

        if (endTimestamp <= boundaryTimestamp)
        {
            return;
        }

        if (startTimestamp >= boundaryTimestamp)
        {
            _recordingLiveWriteBoundaryTimestamp = null;
            _recordingManager.Write(buffer, offset, count);
            return;
        }

        var writeOffset = OffsetFromTimestamp(startTimestamp, endTimestamp, boundaryTimestamp, count, captureFormat);
        _recordingLiveWriteBoundaryTimestamp = null;

        if (writeOffset < count)
        {
            _logger.Info($"SnapBack: trimmed first live packet at buffer handoff bytes={writeOffset}");
            _recordingManager.Write(buffer, offset + writeOffset, count - writeOffset);
        }
    }

    /// <summary>
    /// Two rules keep stale audio out of pre-roll. A write arriving more than 1500 ms after the
    /// previous one clears the buffer first. Silence at or below StopThresholdDb that lasts longer
    /// than max(5, SilenceDurationSeconds + 2) seconds also clears it, so SilenceDurationSeconds 2
    /// gives 5 s and 10 gives 12 s.
    /// </summary>
    private void AddToListeningBuffer(byte[] buffer, int offset, int count)
    {
        var format = CurrentWaveFormatOrNull();
        if (format is null || count <= 0)
        {
            return;
        }

        var now = Stopwatch.GetTimestamp();
        if (_lastListeningBufferWriteTimestamp is long lastWriteTimestamp
            && Stopwatch.GetElapsedTime(lastWriteTimestamp, now) > TimeSpan.FromMilliseconds(1500))
        {
            _logger.Info("Listening buffer cleared after audio stream gap.");
            // Clearing also resets the silence timer, so after a gap the silence count starts
            // again from the next quiet packet.
            ClearListeningBuffer();
        }

        var rmsDb = AudioLevelMeter.CalculateRmsDb(format, buffer, offset, count);
        if (rmsDb <= _config.AutoMode.StopThresholdDb)
        {
            // Only the first quiet packet of a run sets the start time. Any louder packet resets
            // it to null.
            _listeningBufferSilenceStartedTimestamp ??= now;
            var sustainedSilenceLimit = TimeSpan.FromSeconds(Math.Max(5, _config.AutoMode.SilenceDurationSeconds + 2));
            if (Stopwatch.GetElapsedTime(_listeningBufferSilenceStartedTimestamp.Value, now) > sustainedSilenceLimit)
            {
                _logger.Info($"Listening buffer cleared after sustained silence: {sustainedSilenceLimit.TotalSeconds:0}s.");
                ClearListeningBuffer();
            }
        }
        else
        {
            _listeningBufferSilenceStartedTimestamp = null;
        }

        _listeningBuffer.Add(buffer, offset, count);
        _lastListeningBufferWriteTimestamp = now;
    }

    /// <summary>
    /// Every clear also drops the gap and silence timestamps, so continuity checks restart from the
    /// next write.
    /// </summary>
    private void ClearListeningBuffer()
    {
        _listeningBuffer.Clear();
        ResetListeningBufferContinuity();
    }

    /// <summary>
    /// Estimates when a packet began from its byte length. For example, 3840 bytes at 384,000
    /// bytes/s is 0.01 s, which is 100,000 ticks at a 10 MHz Stopwatch. A format with no byte rate
    /// gives a zero-length span ending now.
    /// </summary>
    private static long CalculateStartTimestamp(long endTimestamp, int byteCount, WaveFormat waveFormat)
    {
        if (waveFormat.AverageBytesPerSecond <= 0)
        {
            return endTimestamp;
        }

        var packetDurationTicks = (long)Math.Round((double)byteCount / waveFormat.AverageBytesPerSecond * Stopwatch.Frequency);
        return Math.Max(0, endTimestamp - packetDurationTicks);
    }

    /// <summary>
    /// Maps a timestamp inside the packet's span to a byte offset in proportion to elapsed time,
    /// rounded down to a whole frame so trimming never splits a sample. A timestamp at or before
    /// the start, or an empty span, gives 0, which keeps the whole packet.
    /// </summary>
    private static int OffsetFromTimestamp(long startTimestamp, long endTimestamp, long timestamp, int byteCount, WaveFormat waveFormat)
    {
        if (timestamp <= startTimestamp || startTimestamp >= endTimestamp)
        {
            return 0;
        }

        var fraction = (double)(timestamp - startTimestamp) / (endTimestamp - startTimestamp);
        var rawOffset = (int)Math.Floor(byteCount * Math.Clamp(fraction, 0, 1));
        var blockAlign = Math.Max(1, waveFormat.BlockAlign);
        return Math.Clamp(rawOffset - rawOffset % blockAlign, 0, byteCount);
    }

    private void ResetListeningBufferContinuity()
    {
        _lastListeningBufferWriteTimestamp = null;
        _listeningBufferSilenceStartedTimestamp = null;
    }

    /// <summary>
    /// Start uses StartThresholdDb and silence uses StopThresholdDb, so levels between the two keep
    /// an auto clip going without starting one. A stop needs a quiet packet that begins the silence
    /// timer, then a later quiet packet at which the clip has lasted MinClipSeconds and the silence
    /// SilenceDurationSeconds. With 3 and 2, a second of sound followed by quiet stops at about 3
    /// s. Checks happen only when packets arrive.
    /// </summary>
    private void ProcessAutoMode(byte[] buffer, int offset, int count)
    {
        var format = CurrentWaveFormatOrNull();
        if (format is null)
        {
            return;
        }

        var rmsDb = AudioLevelMeter.CalculateRmsDb(format, buffer, offset, count);

        lock (_syncRoot)
        {
            _lastRmsDb = rmsDb;
        }

        if (!_autoModeArmed)
        {
            return;
        }

        if (!_recordingManager.IsRecording)
        {
            if (rmsDb >= _config.AutoMode.StartThresholdDb)
            {
                StartAutoRecording(rmsDb);
            }

            return;
        }

        // The recorder is busy with a clip auto mode does not own, so the detector leaves it
        // alone.
        if (!_autoRecordingActive)
        {
            return;
        }

        var now = DateTime.Now;

        if (rmsDb >= _config.AutoMode.StopThresholdDb)
        {
            if (_autoSilencePending)
            {
                _logger.Info("Auto: silence pending -> recording continued levelDb=" + FormatDb(rmsDb));
            }

            _autoSilencePending = false;
            return;
        }

        if (!_autoSilencePending)
        {
            _autoSilencePending = true;
            _autoSilenceStartedAt = now;
            _logger.Info("Auto: recording -> silence pending levelDb=" + FormatDb(rmsDb));
            return;
        }

        var recordingDuration = now - _autoRecordingStartedAt;
        var silenceDuration = now - _autoSilenceStartedAt;

        if (recordingDuration.TotalSeconds >= _config.AutoMode.MinClipSeconds
            && silenceDuration.TotalSeconds >= _config.AutoMode.SilenceDurationSeconds)
        {
            _logger.Info($"Auto: silence pending -> stopped levelDb={FormatDb(rmsDb)} silence={silenceDuration.TotalSeconds:0.0}s");
            StopAutoRecording();
        }
    }

    /// <summary>
    /// The snapshot is taken before the lock, and the arm check is repeated under it. Failures
    /// leave status Error without disarming auto mode.
    /// </summary>
    private void StartAutoRecording(double rmsDb)
    {
        try
        {
            if (_captureSource is null)
            {
                return;
            }

            var preRoll = _listeningBuffer.SnapshotLast(_config.AutoMode.PreRollMilliseconds);
            // Under the lock SetAutoMode disarms with, so a disarm racing this packet either comes
            // first and no clip starts, or comes after and stops the clip.
            lock (_syncRoot)
            {
                if (!_autoModeArmed)
                {
                    return;
                }

                SuppressSystemSoundsIfEnabled();
                _recordingManager.Start(CurrentWaveFormat(), preRoll);
                ClearListeningBuffer();
                _autoRecordingActive = true;
                _autoSilencePending = false;
                _autoRecordingStartedAt = DateTime.Now;
                _logger.Info("Auto: idle -> recording levelDb=" + FormatDb(rmsDb));
                SetStatus(AirClipStatus.Recording);
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Auto: unable to start recording.", ex);
            SetStatus(AirClipStatus.Error);
        }
    }

    /// <summary>
    /// Auto mode stays armed, so GetIdleStatus returns AutoArmed and the next loud packet can start
    /// a new clip.
    /// </summary>
    private void StopAutoRecording()
    {
        _autoRecordingActive = false;
        _autoSilencePending = false;
        _recordingStopIsAuto = true;
        _recordingManager.Stop();
        _recordingStopIsAuto = false;
        ClearListeningBuffer();
        SetStatus(GetIdleStatus());
    }

    /// <summary>
    /// Uses the same AutoMode thresholds and timings as auto mode but is metered separately, and it
    /// does nothing unless one-shot is armed. Otherwise it follows the same start, silence-pending
    /// and stop logic.
    /// </summary>
    private void ProcessOneShotMode(byte[] buffer, int offset, int count)
    {
        var format = CurrentWaveFormatOrNull();
        if (format is null || !_oneShotArmed)
        {
            return;
        }

        var rmsDb = AudioLevelMeter.CalculateRmsDb(format, buffer, offset, count);

        if (!_recordingManager.IsRecording)
        {
            if (rmsDb >= _config.AutoMode.StartThresholdDb)
            {
                StartOneShotRecording(rmsDb);
            }

            return;
        }

        if (!_oneShotRecordingActive)
        {
            return;
        }

        var now = DateTime.Now;

        if (rmsDb >= _config.AutoMode.StopThresholdDb)
        {
            if (_oneShotSilencePending)
            {
                _logger.Info("OneShot: silence pending -> recording continued levelDb=" + FormatDb(rmsDb));
            }

            _oneShotSilencePending = false;
            return;
        }

        if (!_oneShotSilencePending)
        {
            _oneShotSilencePending = true;
            _oneShotSilenceStartedAt = now;
            _logger.Info("OneShot: recording -> silence pending levelDb=" + FormatDb(rmsDb));
            return;
        }

        var recordingDuration = now - _oneShotRecordingStartedAt;
        var silenceDuration = now - _oneShotSilenceStartedAt;

        if (recordingDuration.TotalSeconds >= _config.AutoMode.MinClipSeconds
            && silenceDuration.TotalSeconds >= _config.AutoMode.SilenceDurationSeconds)
        {
            _logger.Info($"OneShot: silence pending -> stopped levelDb={FormatDb(rmsDb)} silence={silenceDuration.TotalSeconds:0.0}s");
            StopOneShotRecording();
        }
    }

    /// <summary>
    /// Mirrors StartAutoRecording but marks the clip as one-shot and shows OneShotRecording.
    /// </summary>
    private void StartOneShotRecording(double rmsDb)
    {
        try
        {
            if (_captureSource is null)
            {
                return;
            }

            var preRoll = _listeningBuffer.SnapshotLast(_config.AutoMode.PreRollMilliseconds);
            // As in StartAutoRecording: a cancel racing this packet wins or stops the clip.
            lock (_syncRoot)
            {
                if (!_oneShotArmed)
                {
                    return;
                }

                SuppressSystemSoundsIfEnabled();
                _recordingManager.Start(CurrentWaveFormat(), preRoll);
                ClearListeningBuffer();
                _oneShotRecordingActive = true;
                _oneShotSilencePending = false;
                _oneShotRecordingStartedAt = DateTime.Now;
                _logger.Info("OneShot: waiting -> recording levelDb=" + FormatDb(rmsDb));
                SetStatus(AirClipStatus.OneShotRecording);
            }
        }
        catch (Exception ex)
        {
            _logger.Error("OneShot: unable to start recording.", ex);
            SetStatus(AirClipStatus.Error);
        }
    }

    /// <summary>
    /// Unlike StopAutoRecording, this also disarms the mode, so exactly one clip is taken per
    /// arming. Status goes straight to Monitoring, and system sounds are restored if nothing else
    /// needs them suppressed.
    /// </summary>
    private void StopOneShotRecording()
    {
        _oneShotRecordingActive = false;
        _oneShotSilencePending = false;
        _oneShotArmed = false;
        _recordingStopIsAuto = true;
        _recordingManager.Stop();
        _recordingStopIsAuto = false;
        ClearListeningBuffer();
        RestoreSystemSoundsIfIdle();
        OneShotModeChanged?.Invoke(this, new AutoModeChangedEventArgs(false));
        SetStatus(AirClipStatus.Monitoring);
    }

    /// <summary>
    /// RMS of digital silence is negative infinity, which is logged as "-inf" rather than as the
    /// default infinity text.
    /// </summary>
    private static string FormatDb(double value)
    {
        return double.IsNegativeInfinity(value) ? "-inf" : value.ToString("0.0");
    }

    /// <summary>
    /// The window must cover the longest consumer. For example, manual pre-roll 500 ms, auto
    /// pre-roll 1500 ms and SnapBackSeconds 30 give 30000 ms, and SnapBackSeconds 0 still gives at
    /// least 1000 ms.
    /// </summary>
    private static int GetListeningWindowMilliseconds(AppConfig config)
    {
        var snapBackMs = Math.Max(1, config.Recording.SnapBackSeconds) * 1000;
        return Math.Max(
            Math.Max(config.Recording.PreRollMilliseconds, config.AutoMode.PreRollMilliseconds),
            snapBackMs);
    }

    /// <summary>
    /// Auto is checked first. The arm paths disarm the other mode, so both flags are not expected
    /// to be set together.
    /// </summary>
    private AirClipStatus GetIdleStatus() =>
        _autoModeArmed ? AirClipStatus.AutoArmed :
        _oneShotArmed ? AirClipStatus.OneShotWaiting :
        AirClipStatus.Monitoring;

    private void SuppressSystemSoundsIfEnabled()
    {
        if (_config.Audio.SuppressSystemSoundsWhileRecording)
        {
            _systemSoundsSuppressor.Suppress();
        }
    }

    /// <summary>
    /// Blocks the calling thread for 1.5 s when suppression and notifications are both enabled,
    /// delaying the suppression that follows. Every caller therefore stalls when both settings are
    /// on.
    /// </summary>
    private void AllowNotificationSoundBeforeSuppression()
    {
        if (_config.Audio.SuppressSystemSoundsWhileRecording && _config.App.ShowNotifications)
        {
            Thread.Sleep(1500);
        }
    }

    /// <summary>
    /// Restores sounds only when no clip is running and no mode is armed or active. For example,
    /// ending a manual clip while auto is armed keeps sounds suppressed.
    /// </summary>
    private void RestoreSystemSoundsIfIdle()
    {
        if (!_recordingManager.IsRecording
            && !_autoModeArmed
            && !_oneShotArmed
            && !_snapBackRecordingActive
            && !_cueRecordingActive)
        {
            _systemSoundsSuppressor.Restore();
        }
    }

    /// <summary>
    /// Called when the suppression setting is toggled. Turning it off restores at once, and turning
    /// it on suppresses only if something is already recording or armed.
    /// </summary>
    private void UpdateSystemSoundSuppression()
    {
        if (!_config.Audio.SuppressSystemSoundsWhileRecording)
        {
            _systemSoundsSuppressor.Restore();
            return;
        }

        if (_recordingManager.IsRecording || _autoModeArmed || _oneShotArmed || _snapBackRecordingActive || _cueRecordingActive)
        {
            _systemSoundsSuppressor.Suppress();
        }
    }

    /// <summary>
    /// SetStatus releases its own lock before raising the event. Callers such as StartAutoRecording
    /// that already hold _syncRoot still hold it while handlers run.
    /// </summary>
    private void SetStatus(AirClipStatus status)
    {
        lock (_syncRoot)
        {
            _status = status;
        }

        StatusChanged?.Invoke(this, status);
    }

    /// <summary>
    /// _disposed is set first under the lock, so a queued retry that wakes later exits instead of
    /// restarting capture.
    /// </summary>
    public void Dispose()
    {
        lock (_syncRoot)
        {
            _disposed = true;
        }

        _recordingManager.Dispose();
        _systemSoundsSuppressor.Restore();
        StopCaptureAndMonitor();
    }

    /// <summary>
    /// Handlers are detached before Stop, so a stop raised during teardown cannot schedule a
    /// restart. A failed Stop is logged, and Dispose and the field reset still happen.
    /// </summary>
    private void StopCaptureAndMonitor()
    {
        StopMicrophone();

        if (_captureSource is not null)
        {
            _captureSource.DataAvailable -= CaptureOnDataAvailable;
            _captureSource.RecordingStopped -= CaptureOnRecordingStopped;
            try
            {
                _captureSource.Stop();
            }
            catch (Exception ex)
            {
                _logger.Warn($"Capture stop reported an error during cleanup: {ex.Message}");
            }

            _captureSource.Dispose();
            _captureSource = null;
            _activeCaptureDeviceName = "Stopped";
            _captureFormatText = "Stopped";
        }

        StopMonitor();
    }

    /// <summary>
    /// Used where a format is required, so "Audio capture is not running" is raised when there is
    /// no capture source.
    /// </summary>
    private WaveFormat CurrentWaveFormat() =>
        CurrentWaveFormatOrNull() ?? throw new InvalidOperationException("Audio capture is not running.");

    /// <summary>
    /// The mixed format wins whenever a microphone has been set up, because every packet
    /// HandleCapturedBuffer receives is then float output from MixLoopbackIntoMicPacket.
    /// </summary>
    private WaveFormat? CurrentWaveFormatOrNull() => _mixedWaveFormat ?? _captureSource?.WaveFormat;

    /// <summary>
    /// Any failure to find, create or start the microphone leaves _microphoneSource null and the
    /// mixed format null. CaptureOnDataAvailable then sends primary packets straight through, so
    /// recording continues without the voice. The mixed format copies the primary rate and channels
    /// so loopback needs no resampling for the mix.
    /// </summary>
    private void StartMicrophoneIfEnabled(WaveFormat primaryWaveFormat)
    {
        StopMicrophone();
        if (!_config.Microphone.IncludeMicrophone)
        {
            lock (_syncRoot)
            {
                _activeMicrophoneDeviceName = "Disabled";
                _mixedWaveFormat = null;
            }
            return;
        }

        var device = AudioDeviceFinder.FindMicrophoneDevice(
            _config.Microphone.MicrophoneDevice,
            _logger);
        if (device is null)
        {
            MarkMicrophoneUnavailable($"Microphone device not found: {_config.Microphone.MicrophoneDevice}");
            return;
        }

        _logger.Info($"MicrophoneDevice matched: {device.FriendlyName}");
        try
        {
            _microphoneSource = new MicrophoneCaptureSource(device);
        }
        catch (Exception ex)
        {
            MarkMicrophoneUnavailable($"Microphone source could not be created: {ex.Message}");
            return;
        }
        _microphoneSource.DataAvailable += MicrophoneOnDataAvailable;
        _microphoneSource.RecordingStopped += MicrophoneOnRecordingStopped;
        _microphoneBuffer = new BufferedWaveProvider(_microphoneSource.WaveFormat)
        {
            BufferDuration = TimeSpan.FromSeconds(1),
            DiscardOnBufferOverflow = true
        };
        // The loopback queue exists only with a running capture source. Without it, mixing uses
        // silence in place of loopback.
        if (_captureSource is not null)
        {
            _loopbackBuffer = new BufferedWaveProvider(_captureSource.WaveFormat)
            {
                BufferDuration = TimeSpan.FromSeconds(1),
                DiscardOnBufferOverflow = true
            };
        }
        lock (_syncRoot)
        {
            _activeMicrophoneDeviceName = device.FriendlyName;
            _mixedWaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(
                primaryWaveFormat.SampleRate,
                primaryWaveFormat.Channels);
        }
        try
        {
            _microphoneSource.Start();
        }
        catch (Exception ex)
        {
            _logger.Warn($"Microphone could not be started: {ex.Message}");
            StopMicrophone();
            MarkMicrophoneUnavailable($"Microphone could not be started: {ex.Message}");
            return;
        }
        _logger.Info($"Microphone capture started format={_microphoneSource.WaveFormat} gainDb={_config.Microphone.MicrophoneGainDb:0.0}");
    }

    private void MarkMicrophoneUnavailable(string message)
    {
        _logger.Warn(message);
        lock (_syncRoot)
        {
            _activeMicrophoneDeviceName = "Unavailable";
            _mixedWaveFormat = null;
        }
    }

    /// <summary>
    /// Clearing the mixed format returns CurrentWaveFormat to the primary capture format. The name
    /// shows "Stopped" or "Disabled" according to config.
    /// </summary>
    private void StopMicrophone()
    {
        if (_microphoneSource is not null)
        {
            _microphoneSource.DataAvailable -= MicrophoneOnDataAvailable;
            _microphoneSource.RecordingStopped -= MicrophoneOnRecordingStopped;
            try
            {
                _microphoneSource.Stop();
            }
            catch (Exception ex)
            {
                _logger.Warn($"Microphone stop reported an error during cleanup: {ex.Message}");
            }
            _microphoneSource.Dispose();
            _microphoneSource = null;
        }

        _microphoneBuffer = null;
        _loopbackBuffer = null;
        lock (_syncRoot)
        {
            _activeMicrophoneDeviceName = _config.Microphone.IncludeMicrophone ? "Stopped" : "Disabled";
            _mixedWaveFormat = null;
        }
    }

    /// <summary>
    /// Each microphone packet drives one HandleCapturedBuffer call with the mixed result.
    /// Exceptions are logged here instead of reaching the microphone's callback thread.
    /// </summary>
    private void MicrophoneOnDataAvailable(object? sender, WaveInEventArgs e)
    {
        try
        {
            Interlocked.Exchange(ref _lastMicrophoneCallbackTimestamp, Stopwatch.GetTimestamp());
            HandleCapturedBuffer(MixLoopbackIntoMicPacket(e.Buffer, 0, e.BytesRecorded));
        }
        catch (Exception ex)
        {
            _logger.Warn($"Microphone write failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Sizes the output by the microphone packet's duration in mixed-format frames. For example,
    /// 882 bytes of 44.1 kHz 16-bit mono is 441 frames, which becomes 480 frames at 48 kHz, or 960
    /// stereo samples. The matching loopback span is taken from the queue, the microphone is added
    /// at its linear gain, and each sum is soft-limited. The result is returned as float bytes.
    /// </summary>
    private CapturedBuffer MixLoopbackIntoMicPacket(byte[] buffer, int offset, int count)
    {
        var microphone = _microphoneSource;
        var mixedFormat = _mixedWaveFormat;
        if (microphone is null || mixedFormat is null || count <= 0)
        {
            return new CapturedBuffer(Array.Empty<byte>(), 0);
        }

        var micFrames = (int)Math.Round(
            (Math.Max(0, count / Math.Max(1, microphone.WaveFormat.BlockAlign)) * mixedFormat.SampleRate)
            / (double)Math.Max(1, microphone.WaveFormat.SampleRate));
        var targetSampleCount = micFrames * mixedFormat.Channels;
        if (targetSampleCount <= 0)
        {
            return new CapturedBuffer(Array.Empty<byte>(), 0);
        }

        var mic = ReadConvertedSamples(
            buffer, offset, count,
            microphone.WaveFormat, mixedFormat, targetSampleCount);

        // Decibels to linear amplitude. For example, +6 dB gives about 1.995, 0 dB gives 1.0, and
        // muting gives 0 so only loopback remains.
        var gain = _config.Microphone.Muted
            ? 0f
            : (float)Math.Pow(10, _config.Microphone.MicrophoneGainDb / 20.0);

        var captureSource = _captureSource;
        var loopbackBuffer = _loopbackBuffer;
        float[] loopback;
        if (captureSource is not null && loopbackBuffer is not null && loopbackBuffer.BufferedBytes > 0)
        {
            var loopbackFormat = captureSource.WaveFormat;
            // Bytes of loopback covering the same duration, rounded up to a whole frame. For 480
            // frames at 48 kHz from 48 kHz stereo float that is 3840 bytes.
            var neededBytes = (int)Math.Ceiling((double)micFrames / mixedFormat.SampleRate * loopbackFormat.AverageBytesPerSecond);
            var loopbackBlockAlign = Math.Max(1, loopbackFormat.BlockAlign);
            neededBytes += (loopbackBlockAlign - neededBytes % loopbackBlockAlign) % loopbackBlockAlign;
            // Loopback older than four packets' worth is dropped, oldest first and in whole
            // frames. With 3840 needed, at most 15360 bytes stay queued, which keeps loopback from
            // lagging behind the voice.
            var safetyBytes = neededBytes * 4;
            var excess = loopbackBuffer.BufferedBytes - safetyBytes;
            if (excess > 0)
            {
                excess -= excess % loopbackBlockAlign;
                if (excess > 0)
                {
                    var dropBuffer = new byte[excess];
                    loopbackBuffer.Read(dropBuffer, 0, dropBuffer.Length);
                }
            }
            var readBuffer = new byte[neededBytes];
            loopbackBuffer.Read(readBuffer, 0, readBuffer.Length);
            loopback = ReadConvertedSamples(
                readBuffer, 0, readBuffer.Length,
                loopbackFormat, mixedFormat, targetSampleCount);
        }
        else
        {
            // No queued loopback means the packet mixes the voice with silence.
            loopback = new float[targetSampleCount];
        }

        var clipped = 0;
        for (var i = 0; i < mic.Length; i++)
        {
            mic[i] = SoftLimit(loopback[i] + (mic[i] * gain), ref clipped);
        }
        ReportMicrophoneClipping(clipped, mic.Length);

        // Four bytes per float sample, matching the IEEE float mixed format.
        var bytes = new byte[mic.Length * 4];
        Buffer.BlockCopy(mic, 0, bytes, 0, bytes.Length);
        return new CapturedBuffer(bytes, bytes.Length);
    }

    /// <summary>
    /// Logs and relabels the microphone only. No restart is scheduled for the microphone, unlike
    /// the primary capture.
    /// </summary>
    private void MicrophoneOnRecordingStopped(object? sender, StoppedEventArgs args)
    {
        if (args.Exception is not null)
        {
            _logger.Error("Microphone capture stopped unexpectedly.", args.Exception);
            lock (_syncRoot)
            {
                _activeMicrophoneDeviceName = "Stopped unexpectedly";
            }
        }
    }

    /// <summary>
    /// Primary-driven variant of the mix: the capture packet sets the length, and
    /// ReadMicrophoneBytes supplies the voice for that span. Anything missing returns the packet
    /// unchanged. An empty frame count returns an empty buffer.
    /// </summary>
    private CapturedBuffer MixMicrophoneIfEnabled(byte[] buffer, int offset, int count)
    {
        var microphone = _microphoneSource;
        var microphoneBuffer = _microphoneBuffer;
        var mixedFormat = _mixedWaveFormat;

        if (microphone is null || microphoneBuffer is null || mixedFormat is null || count <= 0 || _captureSource is null)
        {
            return new CapturedBuffer(buffer, count);
        }

        var primaryFormat = _captureSource.WaveFormat;
        // Primary frames double as output frames because the mixed format uses the primary sample
        // rate.
        var primaryFrames = Math.Max(0, count / Math.Max(1, primaryFormat.BlockAlign));
        var targetSampleCount = primaryFrames * mixedFormat.Channels;
        if (targetSampleCount <= 0)
        {
            return new CapturedBuffer(Array.Empty<byte>(), 0);
        }

        var primarySamples = ReadConvertedSamples(
            buffer,
            offset,
            count,
            primaryFormat,
            mixedFormat,
            targetSampleCount);

        var microphoneBytes = ReadMicrophoneBytes(
            microphoneBuffer,
            microphone.WaveFormat,
            primaryFrames,
            primaryFormat.SampleRate);

        var microphoneSamples = ReadConvertedSamples(
            microphoneBytes,
            0,
            microphoneBytes.Length,
            microphone.WaveFormat,
            mixedFormat,
            targetSampleCount);

        var gain = _config.Microphone.Muted
            ? 0f
            : (float)Math.Pow(10, _config.Microphone.MicrophoneGainDb / 20.0);
        var clipped = 0;

        for (var index = 0; index < primarySamples.Length; index++)
        {
            primarySamples[index] = SoftLimit(
                primarySamples[index] + microphoneSamples[index] * gain,
                ref clipped);
        }

        ReportMicrophoneClipping(clipped, primarySamples.Length);

        var mixedBytes = new byte[primarySamples.Length * 4];
        Buffer.BlockCopy(primarySamples, 0, mixedBytes, 0, mixedBytes.Length);
        return new CapturedBuffer(mixedBytes, mixedBytes.Length);
    }

    /// <summary>
    /// Count can be smaller than Buffer's length, as with capture-callback buffers.
    /// </summary>
    private readonly record struct CapturedBuffer(byte[] Buffer, int Count);

    /// <summary>
    /// Reports how long ago each source last delivered, which is used to spot a stalled microphone
    /// or loopback at clip boundaries.
    /// </summary>
    private void LogPipelineHealth(string context)
    {
        var loopbackTimestamp = Interlocked.Read(ref _lastPrimaryCaptureTimestamp);
        var micTimestamp = Interlocked.Read(ref _lastMicrophoneCallbackTimestamp);
        var loopbackLast = loopbackTimestamp == 0 ? "never" : $"{Stopwatch.GetElapsedTime(loopbackTimestamp).TotalMilliseconds:0} ms";
        var micLast = micTimestamp == 0 ? "never" : $"{Stopwatch.GetElapsedTime(micTimestamp).TotalMilliseconds:0} ms";
        _logger.Info($"Pipeline health at {context}: loopback last={loopbackLast}, mic last={micLast}, micDrivesActive={_micDrivesActive}, loopbackStreak={_consecutiveLoopbackCallbacks}");
    }

    /// <summary>
    /// Returns true when primary capture has never delivered or has been silent for more than 300
    /// ms, resetting the streak in that case. While already in microphone-driven mode, it also
    /// stays there until five primary callbacks have arrived since the last reset. After that it
    /// leaves microphone-driven mode and logs the return.
    /// </summary>
    private bool ShouldMicrophoneDriveCapture()
    {
        if (_microphoneSource is null || _mixedWaveFormat is null)
        {
            return false;
        }

        var loopbackTimestamp = Interlocked.Read(ref _lastPrimaryCaptureTimestamp);
        if (loopbackTimestamp == 0
            || Stopwatch.GetElapsedTime(loopbackTimestamp) > TimeSpan.FromMilliseconds(300))
        {
            _consecutiveLoopbackCallbacks = 0;
            return true;
        }

        if (_micDrivesActive && _consecutiveLoopbackCallbacks < 5)
        {
            return true;
        }

        if (_micDrivesActive)
        {
            _micDrivesActive = false;
            _logger.Info($"Loopback resumed steady delivery; returning to mixed capture (streak={_consecutiveLoopbackCallbacks}).");
        }

        return false;
    }

    /// <summary>
    /// Converts a lone microphone packet to the mixed format with no loopback added. A gain within
    /// 0.001 of 1.0 skips limiting entirely, so at 0 dB samples above the limiter threshold pass
    /// through unchanged.
    /// </summary>
    private CapturedBuffer ConvertMicrophoneOnlyPacket(byte[] buffer, int offset, int count)
    {
        var microphone = _microphoneSource;
        var mixedFormat = _mixedWaveFormat;
        if (microphone is null || mixedFormat is null || count <= 0)
        {
            return new CapturedBuffer(Array.Empty<byte>(), 0);
        }
        var micFrames = Math.Max(0, count / Math.Max(1, microphone.WaveFormat.BlockAlign));
        var targetFrames = (int)Math.Round(
            (micFrames * mixedFormat.SampleRate) / (double)Math.Max(1, microphone.WaveFormat.SampleRate));
        var targetSampleCount = targetFrames * mixedFormat.Channels;
        if (targetSampleCount <= 0)
        {
            return new CapturedBuffer(Array.Empty<byte>(), 0);
        }
        var samples = ReadConvertedSamples(
            buffer, offset, count,
            microphone.WaveFormat, mixedFormat, targetSampleCount);

        var gain = _config.Microphone.Muted
            ? 0f
            : (float)Math.Pow(10, _config.Microphone.MicrophoneGainDb / 20.0);
        byte[] bytes;
        if (Math.Abs(gain - 1f) > 0.001f)
        {
            var clipped = 0;
            for (var i = 0; i < samples.Length; i++)
            {
                samples[i] = SoftLimit(samples[i] * gain, ref clipped);
            }
            ReportMicrophoneClipping(clipped, samples.Length);
            bytes = new byte[samples.Length * 4];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        }
        else
        {
            bytes = new byte[samples.Length * 4];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        }
        return new CapturedBuffer(bytes, bytes.Length);
    }

    /// <summary>
    /// Below the threshold samples pass untouched. Above it, the excess e is mapped to T +
    /// h·e/(h+e) with h = 1 − T, which approaches but never reaches 1. For example, 1.2 becomes
    /// about 0.972 and 2.0 about 0.990. The sign is kept and each limited sample is counted.
    /// </summary>
    private static float SoftLimit(float sample, ref int clippedSamples)
    {
        var magnitude = Math.Abs(sample);
        if (magnitude <= SoftLimitThreshold)
        {
            return sample;
        }

        clippedSamples++;
        var headroom = 1f - SoftLimitThreshold;
        var excess = magnitude - SoftLimitThreshold;
        var compressed = SoftLimitThreshold + headroom * excess / (headroom + excess);
        return Math.Sign(sample) * compressed;
    }

    /// <summary>
    /// Warns only when at least 5% of a packet was limited, and at most once every five seconds.
    /// For example, 48 limited samples out of 960 is exactly 5% and warns.
    /// </summary>
    private void ReportMicrophoneClipping(int clippedSamples, int totalSamples)
    {
        if (clippedSamples == 0 || totalSamples <= 0)
        {
            return;
        }

        var ratio = (double)clippedSamples / totalSamples;
        if (ratio < 0.05)
        {
            return;
        }

        var now = DateTime.UtcNow;
        if ((now - _lastClippingWarning).TotalSeconds < 5)
        {
            return;
        }

        _lastClippingWarning = now;
        _logger.Warn($"Microphone mix is clipping ({ratio * 100:0}% of samples limited). Consider lowering Voice Level (currently {_config.Microphone.MicrophoneGainDb:+0;-0;0} dB).");
    }

    /// <summary>
    /// Computes the bytes for the target duration, rounds up to whole frames, and adds an 80 ms
    /// margin. For example, 480 frames at 48 kHz from 48 kHz 16-bit stereo (192,000 bytes/s) needs
    /// 1920 bytes, plus a margin of 15360. Queued data beyond that total is discarded oldest first,
    /// then that total is requested.
    /// </summary>
    private static byte[] ReadMicrophoneBytes(
        BufferedWaveProvider microphoneBuffer,
        WaveFormat microphoneFormat,
        int targetFrames,
        int targetSampleRate)
    {
        if (targetFrames <= 0 || targetSampleRate <= 0 || microphoneFormat.AverageBytesPerSecond <= 0)
        {
            return Array.Empty<byte>();
        }

        var neededBytes = (int)Math.Ceiling(
            targetFrames / (double)targetSampleRate *
            microphoneFormat.AverageBytesPerSecond);
        var microphoneBlockAlign = Math.Max(1, microphoneFormat.BlockAlign);
        neededBytes += (microphoneBlockAlign - neededBytes % microphoneBlockAlign) % microphoneBlockAlign;

        // Do not read every byte that has accumulated in the rolling buffer. If
        // the mic clock is slightly faster than loopback, that creates a mix-time
        // backlog and the saved file drifts later and later. Keep only a small
        // safety margin above the current packet duration.
        var safetyBytes = (int)Math.Round(microphoneFormat.AverageBytesPerSecond * 0.08);
        // The margin is cut to whole frames so the later drop and read stay frame-aligned.
        safetyBytes -= safetyBytes % microphoneBlockAlign;
        var bytesToRead = neededBytes + Math.Max(0, safetyBytes);
        var excessBytes = microphoneBuffer.BufferedBytes - bytesToRead;

        if (excessBytes > 0)
        {
            excessBytes -= excessBytes % microphoneBlockAlign;
            if (excessBytes > 0)
            {
                var dropBuffer = new byte[excessBytes];
                microphoneBuffer.Read(dropBuffer, 0, dropBuffer.Length);
            }
        }

        var bytes = new byte[bytesToRead];
        microphoneBuffer.Read(bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>
    /// Converts raw bytes in any format to float samples in the target channel count and rate.
    /// Exactly count bytes are copied so the stream ends at the packet's end. The result always has
    /// targetSampleCount entries; if the source yields fewer, the tail stays zero, and extra source
    /// audio is ignored.
    /// </summary>
    private static float[] ReadConvertedSamples(
        byte[] buffer,
        int offset,
        int count,
        WaveFormat sourceFormat,
        WaveFormat targetFormat,
        int targetSampleCount)
    {
        var result = new float[targetSampleCount];
        if (count <= 0 || buffer.Length == 0)
        {
            return result;
        }

        var exactBytes = new byte[count];
        Buffer.BlockCopy(buffer, offset, exactBytes, 0, count);

        using var source = new MemoryStream(exactBytes, writable: false);
        using var provider = new RawSourceWaveStream(source, sourceFormat);
        ISampleProvider sampleProvider = provider.ToSampleProvider();
        sampleProvider = ConvertChannels(sampleProvider, targetFormat.Channels);

        // Resampling happens after channel conversion, so the resampler works on the target
        // channel count.
        if (sampleProvider.WaveFormat.SampleRate != targetFormat.SampleRate)
        {
            sampleProvider = new WdlResamplingSampleProvider(
                sampleProvider,
                targetFormat.SampleRate);
        }

        sampleProvider.Read(result, 0, result.Length);
        return result;
    }

    /// <summary>
    /// Mono and stereo use the library's dedicated providers. Any other pair falls back to
    /// averaging all channels into each target channel.
    /// </summary>
    private static ISampleProvider ConvertChannels(ISampleProvider provider, int targetChannels)
    {
        if (provider.WaveFormat.Channels == targetChannels)
        {
            return provider;
        }

        if (provider.WaveFormat.Channels == 1 && targetChannels == 2)
        {
            return new MonoToStereoSampleProvider(provider);
        }

        if (provider.WaveFormat.Channels == 2 && targetChannels == 1)
        {
            return new StereoToMonoSampleProvider(provider);
        }

        return new ChannelAdapterSampleProvider(provider, targetChannels);
    }

    /// <summary>
    /// Downmixes or upmixes by averaging every source channel of a frame and copying that average
    /// into each target channel. For example, six channels to two writes the mean of all six into
    /// both left and right. The scratch buffer grows to the largest request and is reused.
    /// </summary>
    private sealed class ChannelAdapterSampleProvider(ISampleProvider source, int targetChannels) : ISampleProvider
    {
        private readonly ISampleProvider _source = source;
        private readonly int _sourceChannels = source.WaveFormat.Channels;
        private readonly int _targetChannels = targetChannels;
        private float[] _sourceBuffer = [];

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(
            source.WaveFormat.SampleRate,
            targetChannels);

        public int Read(float[] buffer, int offset, int count)
        {
            // Requests are handled in whole frames. A count that is not a multiple of the target
            // channel count is truncated.
            var sourceSampleCount = (count / _targetChannels) * _sourceChannels;
            if (_sourceBuffer.Length < sourceSampleCount)
            {
                _sourceBuffer = new float[sourceSampleCount];
            }

            Array.Clear(_sourceBuffer, 0, sourceSampleCount);
            var sourceRead = _source.Read(_sourceBuffer, 0, sourceSampleCount) / _sourceChannels;

            for (var frame = 0; frame < sourceRead; frame++)
            {
                var sum = 0f;
                for (var channel = 0; channel < _sourceChannels; channel++)
                {
                    sum += _sourceBuffer[(frame * _sourceChannels) + channel];
                }

                var averageSample = sum / _sourceChannels;
                for (var channel = 0; channel < _targetChannels; channel++)
                {
                    buffer[offset + (frame * _targetChannels) + channel] = averageSample;
                }
            }

            return sourceRead * _targetChannels;
        }
    }

    /// <summary>
    /// Loopback mode opens the configured loopback device, and any other mode opens the configured
    /// capture device. A missing device throws, which fails Start, and the retry chain catches that
    /// and tries again later.
    /// </summary>
    private IAudioCaptureSource CreateCaptureSource()
    {
        if (_config.Audio.CaptureMode == CaptureMode.Loopback)
        {
            var device = AudioDeviceFinder.FindLoopbackDevice(_config.Audio.LoopbackDevice, _logger)
                ?? throw new InvalidOperationException("Loopback device not found: " + _config.Audio.LoopbackDevice);
            _logger.Info($"LoopbackDevice matched: {device.FriendlyName}");
            return new LoopbackCaptureSource(device);
        }

        var captureDevice = AudioDeviceFinder.FindCaptureDevice(_config.Audio.CaptureDevice, _logger)
            ?? throw new InvalidOperationException("Capture device not found: " + _config.Audio.CaptureDevice);
        _logger.Info($"CaptureDevice matched: {captureDevice.FriendlyName}");
        return new VBCableCaptureSource(captureDevice);
    }

    /// <summary>
    /// Only a stop that carries an exception triggers a restart. A deliberate Stop detaches this
    /// handler first.
    /// </summary>
    private void CaptureOnRecordingStopped(object? sender, StoppedEventArgs args)
    {
        if (args.Exception is not null)
        {
            _logger.Error("Capture stopped unexpectedly.", args.Exception);
            ScheduleCaptureRestart(args.Exception);
        }
    }

    /// <summary>
    /// Only the first interruption starts a retry chain, and none starts after disposal. Any open
    /// clip is closed first so the file is finished before the device goes away.
    /// </summary>
    private void ScheduleCaptureRestart(Exception exception)
    {
        lock (_syncRoot)
        {
            if (_disposed || _restartPending)
            {
                return;
            }

            _restartPending = true;
        }

        if (_recordingManager.IsRecording)
        {
            _logger.Warn("Stopping active recording because the audio device was interrupted.");
            StopRecording();
        }

        SetStatus(AirClipStatus.Error);
        _logger.Warn($"Audio capture interrupted. AirClip will try to restart capture. Reason: {exception.Message}");
        QueueCaptureRestart(attempt: 1);
    }

    /// <summary>
    /// Waits on a thread-pool thread, then tears down and restarts capture. A failure relabels the
    /// devices and queues the next attempt with a longer delay, so the chain runs until Start
    /// succeeds or the engine is disposed.
    /// </summary>
    private void QueueCaptureRestart(int attempt)
    {
        var delay = RestartDelay(attempt);

        ThreadPool.QueueUserWorkItem(_ =>
        {
            Thread.Sleep(delay);

            lock (_syncRoot)
            {
                if (_disposed)
                {
                    _restartPending = false;
                    return;
                }

                // Labels are set before the attempt so the UI shows which retry is running even
                // while Start blocks or fails.
                _restartAttempt = attempt;
                _activeCaptureDeviceName = $"Waiting for audio device (retry {attempt})";
                _activeMonitorDeviceName = "Waiting for audio device";
                _captureFormatText = "Waiting for audio device";
            }

            try
            {
                _logger.Info($"Restarting audio capture after interruption. attempt={attempt}");
                StopCaptureAndMonitor();
                Start();
            }
            catch (Exception ex)
            {
                lock (_syncRoot)
                {
                    _activeCaptureDeviceName = $"Waiting for audio device (retry {attempt + 1})";
                    _activeMonitorDeviceName = "Waiting for audio device";
                    _captureFormatText = "Waiting for audio device";
                }
                _logger.Error($"Unable to restart audio capture after interruption. Retrying in {RestartDelay(attempt + 1).TotalSeconds:0}s.", ex);
                SetStatus(AirClipStatus.Error);
                QueueCaptureRestart(attempt + 1);
            }
        });
    }

    /// <summary>
    /// Attempts 1 to 4 wait 1.5, 3, 5 and 10 seconds. Attempt 5 and every later one wait 30
    /// seconds.
    /// </summary>
    private static TimeSpan RestartDelay(int attempt)
    {
        return attempt switch
        {
            <= 1 => TimeSpan.FromMilliseconds(1500),
            2 => TimeSpan.FromSeconds(3),
            3 => TimeSpan.FromSeconds(5),
            4 => TimeSpan.FromSeconds(10),
            _ => TimeSpan.FromSeconds(30)
        };
    }
}
