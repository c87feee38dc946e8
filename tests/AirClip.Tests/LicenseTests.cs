/*
 * Checks that licence files are verified by signature, that a refused import leaves the free
 * edition in place, and that the tray's About text reports the edition and machine ID. Test
 * licences come from the Unsigned JSON template, and each test swaps its signature placeholder for
 * a chosen value.
 */
using System.Reflection;
using AirClip.Audio;
using AirClip.Config;
using AirClip.Licensing;
using AirClip.Tray;

namespace AirClip.Tests;

public class LicenseTests
{
    /// <summary>
    /// SIGNATURE is a placeholder that the tests replace; as written, the text carries no real
    /// signature.
    /// </summary>
    private const string Unsigned = """
        {"license_id":"L-1","product_sku":"airclip_pro","customer_email":"a@b.c","issued_at":"2026-01-01T00:00:00Z","expires_at":null,"features":["pro"],"signature":"SIGNATURE"}
        """;

    [Fact]
    public void VerifierRefusesTamperedAndMalformedFiles()
    {
        // A correctly encoded 64-byte signature that does not match the content must be refused by
        // Verify and must make Load return null.
        var tampered = Unsigned.Replace("SIGNATURE", Convert.ToBase64String(new byte[64]));
        Assert.False(LicenseVerifier.Verify(tampered));
        Assert.Null(LicenseVerifier.Load(tampered));
        // Bad base64, a dropped field and broken JSON must each give false rather than throw.
        Assert.False(LicenseVerifier.Verify(Unsigned.Replace("SIGNATURE", "not base64!")));
        Assert.False(LicenseVerifier.Verify(Unsigned.Replace("\"license_id\":\"L-1\",", "")));
        Assert.False(LicenseVerifier.Verify("{ not json"));
    }

    [Fact]
    public void RefusedImportStaysFreeWithReasonAndKeepsTheFile()
    {
        using var folder = new TestFolder();
        var manager = folder.FreeLicense();
        Assert.Contains("No license file found", manager.Status.Message);
        var source = folder.Write("bought.json", Unsigned.Replace("SIGNATURE", Convert.ToBase64String(new byte[64])));

        var status = manager.Install(source);

        Assert.False(status.IsPro);
        Assert.Contains("signature mismatch", status.Message);
        // The status explains why the file was refused, yet the file is still copied byte for byte
        // to the data licence path.
        Assert.Equal(File.ReadAllText(source), File.ReadAllText(manager.DataLicensePath));
    }

    [Fact]
    public void AboutShowsFreeEditionWithMachineId()
    {
        using var folder = new TestFolder();
        var config = IniConfigLoader.LoadOrCreate(folder.ConfigPath);
        using var engine = new AudioEngine(config, folder.Logger);
        using var tray = new TrayController(engine, config, folder.ConfigPath, folder.Logger, folder.FreeLicense());

        // BuildLicenseDetails is private, so the test reaches it by reflection.
        var details = (string)typeof(TrayController).GetMethod("BuildLicenseDetails", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(tray, null);

        Assert.StartsWith("Edition: Free", details);
        Assert.EndsWith("Machine ID: " + LicenseManager.MachineId(), details);
        // The machine ID is 16 uppercase hex digits.
        Assert.Matches("^[0-9A-F]{16}$", LicenseManager.MachineId());
    }
}
