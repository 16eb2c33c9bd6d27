using OblaRo.Data;

namespace OblaRo.Settings
{
    /// <summary>
    /// Abstract implementation of <see cref="Settings{TSelf}" />.
    /// </summary>
    /// <remarks>
    /// Serves as a default implementation for most methods, allowing the final
    /// implementation to focus solely on types and data. 
    /// </remarks>
    /// <typeparam name="TSelf">The type of the implementing class.</typeparam>
    public abstract class Settings<TSelf> : SettingsBase<TSelf>  where TSelf : Settings<TSelf>, new()
    {
        /// <summary>
        /// Sealed so every settings type clones as a new, parameterless instance of itself.
        /// </summary>
        public sealed override TSelf CloneEmpty()
        {
            return new TSelf();
        }
    }

    /// <summary>
    /// Abstract base class for settings.
    /// </summary>
    /// <typeparam name="TSelf">The type of the implementing class.</typeparam>
    public abstract class SettingsBase<TSelf> : SerializableBase<TSelf> where TSelf: SettingsBase<TSelf>
    {
        /// <summary>
        /// Must restore every property the settings type owns, because CloneEmpty instances rely on
        /// it to reach a known state.
        /// </summary>
        public abstract void SetDefaults();

        /// <summary>
        /// Tags every settings object as the Settings data type for its serializable base.
        /// </summary>
        protected SettingsBase() : base(DataObjectType.Settings) {}
    }

}
