namespace OblaRo.Commands {
	/// <summary>
	/// Hotkey is the value in effect and DefaultHotkey is the fallback when the user has not
	/// overridden it. Priority sets the order of commands in a list.
	/// </summary>
	public interface IHotkeyCommand : ICommand, IHasHotkey {
        /// <summary>
        /// Gets or sets a default hotkey that will be used if the user has not overridden it.
        /// </summary>
        IHotkey DefaultHotkey { get; set; }

        /// <summary>
        /// Gets or sets the tentative hotkey value currently in effect.
        /// </summary>
        IHotkey Hotkey { get; set; }
        
        /// <summary>
        /// Gets whether the user has overridden the value of Hotkey so that it is not equal to DefaultHotkey. 
        /// </summary>
        bool IsHotkeyOverridden { get; }
        
        /// <summary>
        /// Gets or sets whether the hotkey is read-only.
        /// </summary>
        bool IsHotkeyReadOnly { get; set; }

        /// <summary>
        /// Gets a priority for sorting each command in a list of commands.
        /// </summary>
        int Priority { get; }
	}

	/// <summary>
	/// A hotkey command that takes a parameter of <typeparamref name="TParameter"/>.
	/// </summary>
	public interface IHotkeyCommand<TParameter> : IHotkeyCommand, ICommand<TParameter> {
	}
}
