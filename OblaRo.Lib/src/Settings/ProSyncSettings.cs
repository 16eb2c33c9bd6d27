/*
 * Bundles a license key string with a nested ForcedAlignerSettings and gives them defaults,
 * copying and comparison. The nested object is never replaced, only reset or copied into in place.
 */
using MvvmCross.ViewModels;

namespace OblaRo.Settings
{
    public class ProSyncSettings : SettingsBase<ProSyncSettings>
    {
        public string WalletLicenseKey { get; set; }

        public ForcedAlignerSettings ForcedAlignerSettings { get; } = new();

        public ProSyncSettings()
        {
            // SetDefaults is sealed, so this call always runs the version below and never a
            // subclass override.
            SetDefaults();
        }

        public override ProSyncSettings CloneEmpty() => new();

        public sealed override void SetDefaults()
        {
            WalletLicenseKey = null;
            ForcedAlignerSettings.SetDefaults();
        }

        public override void CopyTo(ProSyncSettings other, bool deepCopy = false)
        {
            base.CopyTo(other, deepCopy);

            other.WalletLicenseKey = WalletLicenseKey;
            ForcedAlignerSettings.CopyTo(other.ForcedAlignerSettings, deepCopy);
        }

        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (other is not ProSyncSettings otherAsSyncSettings) { return false; }
            // Keys are compared with string !=, which is ordinal and case-sensitive, and a null
            // key equals only another null.
            if (WalletLicenseKey != otherAsSyncSettings.WalletLicenseKey) { return false; }
            if (!ForcedAlignerSettings.IsEquivalent(otherAsSyncSettings.ForcedAlignerSettings, tolerance)) { return false; }
            return true;
        }
    }
}
