// TEMPORARY skeleton
using AirClip.Logging;
namespace AirClip.Audio;
internal sealed class SystemSoundsSuppressor
{
    public SystemSoundsSuppressor(AppLogger logger) { }
    public void Suppress() { }
    public void Restore() { }
}
