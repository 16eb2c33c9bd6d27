/*
 * Adds this assembly to the base setup's service assemblies, so registrations declared here, such
 * as the preferences context, are found.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using OblaRo.ViewModels.Preferences;
using OblaRo.Windows.Services;

namespace OblaRo.Windows.PreferencesUtility;

public class PreferencesSetup : SetupBase<IPreferencesAppContext>
{
    protected override IEnumerable<Assembly> GetServiceAssemblies() => base.GetServiceAssemblies().Append(typeof(PreferencesSetup).Assembly);
}
