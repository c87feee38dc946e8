/*
 * Immutable settings groups: auto-record level thresholds and timings, hotkey strings for each
 * record action, general app and logging options, and the mini deck's screen position and top-most
 * flag.
 */
using System.Text.Json.Serialization;

namespace AirClip.Config;

/// <summary>
/// Separate start and stop thresholds let the trigger level differ from the release level.
/// </summary>
internal sealed record AutoModeConfig(
    double StartThresholdDb,
    double StopThresholdDb,
    int SilenceDurationSeconds,
    int MinClipSeconds,
    int PreRollMilliseconds);

internal sealed record HotkeyConfig(
    string ToggleRecord,
    string TogglePause,
    string ToggleAutoMode,
    string OneShotRecord,
    string SnapBackRecord,
    string CueRecord);

internal sealed record GeneralAppConfig(
    bool StartMinimized,
    bool ShowNotifications,
    bool DisableMiniDeckToolTips,
    string LogFile,
    int LogRetentionDays);

internal sealed record MiniDeckConfig(
    int Left,
    int Top,
    bool TopMost);
