/*
 * Decides which features are usable under the current license. Only SilenceSkipping is Free and
 * every other feature is Pro; a Pro feature counts as licensed only while LicenseManager reports
 * IsPro. Status and Refresh pass straight through to the manager.
 */
namespace AirClip.Licensing;

internal sealed class FeatureAvailability
{
    private readonly LicenseManager _licenseManager;

    public FeatureAvailability(LicenseManager licenseManager)
    {
        _licenseManager = licenseManager;
    }

    public LicenseStatus Status => _licenseManager.Status;

    public void Refresh() => _licenseManager.Refresh();

    public FeatureTier GetTier(AirClipFeature feature)
    {
        return feature switch
        {
            AirClipFeature.SilenceSkipping => FeatureTier.Free,
            _ => FeatureTier.Pro
        };
    }

    public bool IsLicensed(AirClipFeature feature)
    {
        return GetTier(feature) == FeatureTier.Free || _licenseManager.Status.IsPro;
    }
}
