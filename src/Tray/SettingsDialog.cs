// TEMPORARY skeleton
using AirClip.Config;
using AirClip.Licensing;
namespace AirClip.Tray;
internal sealed class SettingsDialog : Form
{
    public SettingsDialog(AppConfig config, RuntimeSettingsSnapshot runtime, string configPath, FeatureAvailability features) { }
}
