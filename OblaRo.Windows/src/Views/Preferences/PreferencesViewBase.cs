/*
 * Closes the generic dialog base over IPreferencesViewModel, giving preference views a non-generic
 * base type.
 */
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Windows.Views.Preferences;

public abstract class PreferencesViewBase : DialogViewBase<IPreferencesViewModel>
{ }
