/*
 * Extension helpers on the navigation service that show message, warning and error dialogs and
 * decide what content can be published. Warning dialogs can become a messenger notification during
 * a presentation when settings ask for it. FindContentToPublish checks its sources in a fixed
 * order: an on-air presentation, a focused transcript viewer, the shown viewer's media or native
 * file, then the first selected record in the media bar's active content.
 */
namespace OblaRo.Services;

using Collections;
using Drawing;
using Drawing.Animation;
using Models;
using ViewModels;
using ViewModels.Presentation;

public static class NavigationServiceExtensions
{
	public static Task<DialogResult> ShowMessageDialog(this INavigationService n, IMessageBoxConfig config)
		=> n.CreateMessageDialog(config).ShowDialog();

	public static Task<DialogResult> ShowMessageDialog(this INavigationService n, string message, string? title = null)
		=> n.CreateMessageDialog(MessageBox.Info(message, title)).ShowDialog();

	public static Task<DialogResult> ShowWarningDialog(this INavigationService n, string message,
		string? title = null, bool doNotSuppress = false)
	{
		// The dialog is created without a config, so Configure must set the message and title
		// before the shared warning path reads them.
		var dialog = n.CreateMessageDialog(null);
		dialog.Configure(message, title);

		return dialog.ShowWarningDialog(doNotSuppress);
	}

	/// <summary>
	/// If all three hold (presenting, SuppressErrorsWhenPresenting on, doNotSuppress false), the
	/// message goes to AppMessenger.Notify and an already-completed Yes is returned. No dialog
	/// appears, and awaiting callers continue at once.
	/// </summary>
	public static Task<DialogResult> ShowWarningDialog(this IMessageBoxViewModel dialog, bool doNotSuppress = false)
	{
		dialog.Icon = MessageBoxIcon.Warning;
		if (string.IsNullOrWhiteSpace(dialog.Title))
		{
			dialog.Title = "Error";
		}

		var suppressErrors = dialog.ViewModelContext.AppSettings.Presentation.SuppressErrorsWhenPresenting;
		var isPresenting = dialog.NavigationService.Presentation.IsPresenting;

		if (!doNotSuppress && isPresenting && suppressErrors)
		{
			dialog.ViewModelContext.AppMessenger.Notify(dialog.Message);
			return Task.FromResult(DialogResult.Yes);
		}

		return dialog.ShowDialog();
	}

	public static Task ShowErrorDialog(this INavigationService n, Exception? ex,
		string? message = null, string? title = null)
	{
		var exception = ex?.ToString();

		// A single-line ToString gets the stack trace appended on a new line. With a null ex, null
		// == false is false, so nothing is appended and the message falls back to the default
		// text.
		if (exception?.Contains('\n') == false)
		{
			exception += Str.Nl + ex?.StackTrace;
		}

		message ??= ex?.Message ?? "An error has occurred.";
		return n.ShowErrorDialog(message, title, exception);
	}

	public static PublishInfo FindContentToPublish(this INavigationService ns)
	{
		// We cannot publish content if already presenting.
		if (ns.Presentation.IsPresentingOnAir)
		{
			return PublishInfo.None;
		}

		var ctx = ns.Presentation;
		var presentationContent = ctx.PresentationContent;
		var onlyPane = false;

		if (true)
		{
			if (ns.HotkeyFocusedViewModel is ViewModels.Designations.ITranscriptViewerViewModel)
			{
				return PublishInfo.TranscriptSelectionAsVideo;
			}

			if (ctx.Viewer.IsShown)
			{
				var viewerContent = ctx.ViewerContent;
				var mediaDrawings = viewerContent.DescendantMediaDrawings;

				// When the viewer holds media drawings, the result is a link, the whole viewer or
				// a single pane. When it holds none, only a native file path can be published.
				switch (mediaDrawings.Count)
				{
					case > 0:
					{
						var isViewerActive = viewerContent.ActiveCanvas is ScriptCanvas
						{
							IsVisible: true,
							CurrentScene: not null
						};

						var isScriptActive =
							presentationContent.ActiveCanvas is ScriptCanvas { IsVisible: true, CurrentScene: not null };

						// A link is chosen only when the presentation's script canvas is active,
						// the viewer's canvas is not, and the canvas accepts the viewer's active
						// panes.
						if (!isViewerActive &&
							isScriptActive &&
							presentationContent.ActiveCanvas is ScriptCanvas scriptCanvas)
						{
							var panes = viewerContent.MediaContainer?.ActivePanes;
							if (panes != null && scriptCanvas.CanShowLinkedMedia(panes, true) == true)
							{
								return PublishInfo.ViewerContentAsLink;
							}
						}

						var isAudio = mediaDrawings.OfType<AudiovisualDrawing>().Any();
						var viewerIsMultiPane = viewerContent.MediaContainer?.Panes.OfType<MediaPane>().Count() > 1;
						var presentationIsSinglePane = presentationContent.MediaContainer?.Panes.OfType<MediaPane>().Count() == 1;
						// With two viewer media panes this is true and ViewerContent is returned.
						// With one viewer pane and two presentation panes it is false. A null
						// MediaContainer also makes the lifted comparisons false.
						var publishViewerPaneOnly = !onlyPane && (viewerIsMultiPane || presentationIsSinglePane);

						if (!onlyPane && (isAudio || isViewerActive))
						{
							return PublishInfo.ViewerContent;
						}

						if (publishViewerPaneOnly)
						{
							return PublishInfo.ViewerContent;
						}

						return PublishInfo.ViewerPaneContent;
					}

					default: // A URL or local file
					{
						if (ctx.Viewer.NativeItem?.Path is { } path)
						{
							return PublishInfo.Native(Path.GetFileName(path));
						}

						break;
					}
				}
			}
		}

		// Only the first selected record is considered.
		var activeContent = ns.MediaBar.ActiveContent;
		var selection = activeContent?.TreeItems.SelectedDescendants
			.SelectToReadOnlyWhereNotNull(d => d.Item) ?? ReadOnlyArray<ICaseRecord>.Empty;

		if (selection.Count == 0)
		{
			return PublishInfo.None;
		}

		// For a notebook, a native file name takes priority; otherwise its attachment stands in.
		// Any other non-media record yields None.
		var attachment = selection[0] as IMediaRecord;
		if (selection[0] is Notebook note)
		{
			if (note.IsNative && note.GetAbsoluteNativeFilePath() is { } path)
			{
				return PublishInfo.Native(Path.GetFileName(path));
			}

			attachment = note.Attachment;
		}

		if (attachment == null)
		{
			return PublishInfo.None;
		}

		// activeContent cannot be null here, because a null activeContent leaves the selection
		// empty and returns earlier.
		return PublishInfo.MediaBarRecord(attachment, activeContent!);
	}
}
