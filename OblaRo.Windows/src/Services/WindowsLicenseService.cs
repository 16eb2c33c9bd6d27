/*
 * Builds, once at construction, the list of license providers that the base license service uses.
 * Each provider is added only if the current SKU has the matching feature, and in a fixed order.
 * With no matching features the list is empty.
 */
using OblaRo.Models;
using OblaRo.Models.Data;
using OblaRo.Services;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using OblaRo.Licensing;

namespace OblaRo.Windows.Services
{
    [ServiceRegistration(ServiceInstanceScope.Singleton, typeof(ILicenseService))]
    public class WindowsLicenseService : LicenseService
    {
        public WindowsLicenseService(
            ISecureStorageService storage,
            IWorkList workList,
            ISystemInfo systemInfo,
            IPaths paths,
            Lazy<IOblaRoContext> appContext
        ) : base(storage, workList, appContext)
        {
            // Each provider gets a reference to this service while it is still being constructed,
            // before Providers is assigned.
            var providers = new List<LicenseProvider>();
            if (Globals.HasFeature(SkuFeature.LicenseFile))
            {
                providers.Add(
                    new OcLicFileLicenseProvider(systemInfo, paths, this)
                );
            }
            if (Globals.HasFeature(SkuFeature.OblaRoName))
            {
                providers.Add(
                    new Oc30NameKeyLicenseProvider(systemInfo, storage, this)
                );
            }
            if (Globals.HasFeature(SkuFeature.OblaRoEmailKey))
            {
                providers.Add(
                    new Oc30EmailKeyLicenseProvider(systemInfo, storage, this)
                );
            }
            if (Globals.HasFeature(SkuFeature.SoloForms))
            {
                providers.Add(
                    new Windows.Licensing.SoloOfflineLicenseProvider(
                        systemInfo,
                        paths,
                        this
                    )
                );
            }
            if (Globals.HasFeature(SkuFeature.SoloOnline))
            {
                providers.Add(
                    new Windows.Licensing.SoloOnlineLicenseProvider(
                        systemInfo,
                        paths,
                        this
                    )
                );
            }
            if (Globals.HasFeature(SkuFeature.LicenseOverride))
            {
                providers.Add(
                    new OverrideLicenseProvider(systemInfo, storage, this)
                );
            }
            Providers = providers;
        }

        /// <summary>
        /// Sealed, so subclasses cannot change the set of providers, and each call returns the same
        /// list built in the constructor.
        /// </summary>
        protected sealed override IReadOnlyList<LicenseProvider>
            GetProviders()
        {
            return Providers;
        }

        private IReadOnlyList<LicenseProvider> Providers { get; }
    }
}
