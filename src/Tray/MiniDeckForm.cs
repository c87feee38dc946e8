// TEMPORARY skeleton
using AirClip.Audio;
using AirClip.Config;
using AirClip.Licensing;
using AirClip.Logging;
namespace AirClip.Tray;
internal sealed class MiniDeckForm : Form
{
    public MiniDeckForm(AudioEngine engine, AppConfig config, FeatureAvailability features, string configPath, AppLogger logger) { }
    public void ApplyConfig(AppConfig config) { }
    public void UpdateStatus(AirClipStatus status) { }
    public void FlushPendingState() { }
    public void ShowOrActivate() { }
    public void HideFromTrayToggle() { }
}
