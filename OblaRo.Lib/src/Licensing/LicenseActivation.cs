using System;
using OblaRo.Data;

namespace OblaRo.Licensing
{
    /// <summary>
    /// One activation of a license: which provider activated it, on which installation and when.
    /// The last successful activation is kept in secure storage.
    /// </summary>
    public class LicenseActivation : SerializableObject<LicenseActivation>
    {
        public LicenseActivation() : base(DataObjectType.Unknown) { }

        public LicenseActivation(LicenseStatus status, DateTime activatedOn) : this()
        {
            ProviderName = status.Provider.ProviderName;
            InstallationId = status.InstallationId ?? string.Empty;
            ActivatedOn = activatedOn;
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            fields.ForType<LicenseActivation>()
                .Add<string>("ProviderName", a => a.ProviderName, (a, v) => a.ProviderName = v)
                .Add<string>("InstallationId", a => a.InstallationId, (a, v) => a.InstallationId = v)
                .Add<string>("InstallationName", a => a.InstallationName, (a, v) => a.InstallationName = v)
                .Add<DateTime>("ActivatedOn", a => a.ActivatedOn, (a, v) => a.ActivatedOn = v);
        }

        public string ProviderName { get; set; } = string.Empty;

        public string InstallationId { get; set; } = string.Empty;

        /// <summary>
        /// The name of the computer the activation is on, where the provider knows it.
        /// </summary>
        public string InstallationName { get; set; } = string.Empty;

        public DateTime ActivatedOn { get; set; }
    }
}
