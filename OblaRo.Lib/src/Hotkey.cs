/*
 * Defines an abstract observable hotkey base, registered so each dependency gets its own instance;
 * subclasses supply digit lookup, copying, cloning, emptiness and a display name.
 */
using System.Runtime.CompilerServices;

using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Services;

namespace OblaRo;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IHotkey))]
public abstract class Hotkey : ObservableObject, IHotkey
{
    public abstract bool TryGetDigit(out int digit);

    public abstract void CopyTo(IHotkey destination, bool deepCopy = false);

    public abstract IHotkey Clone(bool deepCopy);

    /// <summary>
    /// Routes the untyped interface clone to the typed abstract Clone, so both calls give the same
    /// copy.
    /// </summary>
    object ICanClone.Clone(bool deepCopy) => Clone(deepCopy);

    public abstract bool IsNone { get; }

    /// <summary>
    /// Gets the name for this hotkey.
    /// </summary>
    public abstract string DisplayName { get; }
}
