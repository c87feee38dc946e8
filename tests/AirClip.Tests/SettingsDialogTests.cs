using AirClip.Config;
using AirClip.Licensing;
using AirClip.Tray;

namespace AirClip.Tests;

public sealed class SettingsDialogTests
{
    /// <summary>
    /// The free edition hands the dialog a licence-filtered config (MP3 quality shown as CD WAV);
    /// saving must write every field back unchanged except the edited ones and keep the stored MP3.
    /// Decimals are written as the ini holds them, whatever the user's culture.
    /// </summary>
    [Fact]
    public void SaveWritesTheEditedFieldsAndKeepsTheStoredProSettings()
    {
        using var folder = new TestFolder();
        using var german = new GermanCulture();
        IniConfigLoader.LoadOrCreate(folder.ConfigPath);
        IniConfigLoader.UpdateValue(folder.ConfigPath, "Microphone", "MicrophoneGainDb", "1.5");
        var stored = IniConfigLoader.LoadOrCreate(folder.ConfigPath);
        var features = new FeatureAvailability(folder.FreeLicense());
        var clips = Path.Combine(folder.Path, "clips");

        using var dialog = new SettingsDialog(LicensedConfig.Apply(stored, features), new("", "", "", "", "", "", ""), folder.ConfigPath, features);
        dialog.Show();
        dialog.Controls.OfType<TextBox>().Single(box => box.Text == stored.Recording.OutputFolder).Text = clips;
        dialog.Controls.OfType<CheckBox>().Single(box => box.Text == "Show notifications").Checked = false;
        dialog.Controls.OfType<Button>().Single(button => button.Text == "Save").PerformClick();

        Assert.Equal(stored with
        {
            Recording = stored.Recording with { OutputFolder = clips },
            App = stored.App with { ShowNotifications = false }
        }, IniConfigLoader.LoadOrCreate(folder.ConfigPath));
    }
}
