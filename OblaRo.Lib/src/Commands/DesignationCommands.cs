	/*
	 * Gives one object through which the designation commands can be reached. These include adding
	 * and splitting, tune-position preview and save, linked-media clearing and the display
	 * toggles. Each property looks its command up with CommandManager.Commands.Get<T>() on every
	 * access, and nothing is cached.
	 */
	using OblaRo.Commands.Designations;
	using OblaRo.Services;

namespace OblaRo.Commands;

	/// <summary>
	/// Registered as a single instance under IDesignationCommands, so all callers share it.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.SingleInstance, new[] { typeof(IDesignationCommands) })]
	public class DesignationCommands(ICommandManager commandManager) : IDesignationCommands {
		protected ICommandManager CommandManager { get; } = commandManager;

		public IAddDesignationCommand AddDesignation
			=> CommandManager.Commands.Get<IAddDesignationCommand>();
		public ISplitDesignationListCommand SplitDesignationList
			=> CommandManager.Commands.Get<ISplitDesignationListCommand>();
		public IPreviewTunePositionCommand PreviewTunePosition
			=> CommandManager.Commands.Get<IPreviewTunePositionCommand>();
		public ISaveTunePositionCommand SaveTunePosition
			=> CommandManager.Commands.Get<ISaveTunePositionCommand>();
		// Resolved by its own interface type, separate from SaveTunePosition.
		public ISaveTunePositionAndSelectNextCommand SaveTunePositionAndSelectNext
			=> CommandManager.Commands.Get<ISaveTunePositionAndSelectNextCommand>();
		public IClearLinkedMediaCommand ClearLinkedMedia
			=> CommandManager.Commands.Get<IClearLinkedMediaCommand>();
		public IToggleScrollingTextCommand ToggleScrollingText
			=> CommandManager.Commands.Get<IToggleScrollingTextCommand>();
		public IToggleVideoCommand ToggleVideo
			=> CommandManager.Commands.Get<IToggleVideoCommand>();
		public IToggleLinkSplitScreenCommand ToggleLinkSplitScreen
			=> CommandManager.Commands.Get<IToggleLinkSplitScreenCommand>();
	}
