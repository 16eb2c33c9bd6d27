using OblaRo.ViewModels;
using OblaRo.Services;

namespace OblaRo.Commands
{
	public interface ISearchMediaBarCommand : ICommand<string> { }

	/// <summary>
	/// Represents a command that finds lines by searching in the media bar.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISearchMediaBarCommand))]
	public abstract class SearchMediaBarCommand : Command<string>, ISearchMediaBarCommand
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="SearchMediaBarCommand" /> class.
		/// </summary>
		/// <param name="commandContext">An <see cref="CommandContext" /> object that provides services for the instance.</param>
		public SearchMediaBarCommand(ICommandContext commandContext)
			: base(commandContext)
		{
			// This is the label shown for the command.
			DisplayName = "Find in Media Bar";
		}

		#endregion

		#region Methods

		/// <inheritdoc />
		protected override bool CanExecuteOverride(string parameter)
		{
			// The command can only run while the media bar is visible. It is checked each time,
			// with no caching.
			var mediaBar = CommandContext.NavigationService.MediaBar;
			return mediaBar.IsVisible;
		}

		#endregion
	}
}
