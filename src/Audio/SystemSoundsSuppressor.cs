using AirClip.Logging;
using NAudio.CoreAudioApi;

namespace AirClip.Audio;

/// <summary>
/// Silences the system-sounds session of the default playback endpoint while a clip records, so
/// notification dings do not land in the loopback capture. Only the first Suppress remembers the
/// volume, so overlapping modes cannot save the muted 0 as the value to restore. Never throws:
/// a recording must not fail because a mixer session could not be reached.
/// </summary>
internal sealed class SystemSoundsSuppressor(AppLogger logger)
{
    private readonly object _syncRoot = new();
    private float? _savedVolume;

    public void Suppress()
    {
        lock (_syncRoot)
        {
            try
            {
                var volume = FindSystemSoundsVolume();
                if (volume is null)
                {
                    logger.Warn("System sounds: the default playback device has no system-sounds session; nothing suppressed.");
                    return;
                }

                _savedVolume ??= volume.Volume;
                volume.Volume = 0f;
                logger.Info($"System sounds suppressed (volume to restore {_savedVolume:0.00}).");
            }
            catch (Exception ex)
            {
                logger.Warn($"System sounds: unable to suppress. {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Puts back the remembered volume once; a failed restore keeps it, so a later call can retry.
    /// </summary>
    public void Restore()
    {
        lock (_syncRoot)
        {
            if (_savedVolume is not float saved)
                return;

            try
            {
                var volume = FindSystemSoundsVolume();
                if (volume is null)
                {
                    logger.Warn("System sounds: the default playback device has no system-sounds session; nothing restored.");
                    return;
                }

                volume.Volume = saved;
                _savedVolume = null;
                logger.Info($"System sounds restored to {saved:0.00}.");
            }
            catch (Exception ex)
            {
                logger.Warn($"System sounds: unable to restore. {ex.Message}");
            }
        }
    }

    private static SimpleAudioVolume? FindSystemSoundsVolume()
    {
        using var enumerator = new MMDeviceEnumerator();
        if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
            return null;

        var sessions = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).AudioSessionManager.Sessions;
        for (var i = 0; i < sessions.Count; i++)
        {
            if (sessions[i].IsSystemSoundsSession)
                return sessions[i].SimpleAudioVolume;
        }
        return null;
    }
}
