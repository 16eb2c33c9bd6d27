/*
 * Loads the root of a record tree from its record source and keeps the user's selection across
 * each reload. Reload clears the children and resets the sorter. It then holds the case context,
 * reads scripts or records through the repository, sets them as children, restores the earlier
 * selection and disposes the context. Progress is reported in sub-ranges and then at fixed points.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Transcripts;
using OblaRo.Threading;
using OblaRo.Web;
namespace OblaRo.ViewModels;
/// <summary>
/// Registered as ITreeRecordRootViewModel with the InstancePerDependency scope.
/// </summary>
[ServiceRegistration(
	ServiceInstanceScope.InstancePerDependency,
	typeof(ITreeRecordRootViewModel))]
public class TreeRecordRootViewModel : TreeRecordViewModel, ITreeRecordRootViewModel
{
	public TreeRecordRootViewModel(
		IRecordSource recordSource,
		Func<string, IFilesystemItem> filesystemItemFactory,
		IMediaProvider mediaProvider,
		ITranscriptToolkit transcriptToolkit,
		IPdfToolkit pdfToolkit,
		IDataContext dataContext,
		IMediaTreeContext mediaTreeContext,
		ITreeItemContext treeNodeContext
	) : base(
		filesystemItemFactory,
		mediaProvider,
		transcriptToolkit,
		pdfToolkit,
		dataContext,
		mediaTreeContext,
		treeNodeContext)
	{
		RecordSource = recordSource;
		// The root is not loaded automatically on creation.
		AutoLoadRoot = false;
	}
	public void RefreshSorter()
		=> RefreshChildSorter();
	protected override async Task Reload(IExecutionStatus status)
	{
		status.ThrowIfCancellationRequested();
		status.Message = $"Loading {TreeContext.DisplayName}...";
		// Captures the selected items before the children are cleared, then restores that
		// selection once the new items are set.
		var selected = Children
			.SelectedDescendants
			.SelectToReadOnlyWhereNotNull(d => d.Item);
		Children.Clear();
		RefreshSorter();
		// If the case can't be held, the method returns with the children already cleared and
		// nothing reloaded.
		if (!ViewModelContext.Case.TryHold(out var caseContext))
			return;
		try
		{
			status.ThrowIfCancellationRequested();
			var loadStatus = status.ToRange(0.45f);
			// Script record types are loaded by media type through FindScripts. All other types
			// are loaded through a ranged Select with the source's default filter and order.
			if (typeof(IScriptRecord).IsAssignableFrom(RecordSource.RecordType))
			{
				var mediaType = MediaRecord.GetMediaType(RecordSource.RecordType);
				var scripts = await caseContext.Repository.Read(r
					=> r.FindScripts(mediaType, loadStatus)
				);
				var loadChildrenStatus = status.ToRange(0.45f);
				Children.SetItems(scripts, loadChildrenStatus);
			}
			else
			{
				var range = new RecordRange()
				{
					Filter = RecordSource.GetDefaultFilter(),
					Order = RecordSource.GetDefaultOrder(),
					IsLongRunning = true
				};
				var records = await caseContext.Repository.Read(r
					=> r.Select(RecordSource, range, loadStatus)
				);
				var loadChildrenStatus = status.ToRange(0.45f);
				Children.SetItems(records.ToReadOnly<ICaseRecord>(), loadChildrenStatus);
			}
			status.PercentComplete = 0.95f;
			// Restores the selection captured before the clear. SetItemSelection leaves it
			// unchanged when none of those items are among the new children.
			Children.SetItemSelection(selected);
			status.PercentComplete = 1;
			status.Message = string.Empty;
		}
		finally
		{
			// Runs even when cancellation or a failed read throws, so the held case context is
			// always released.
			caseContext.Dispose();
		}
	}
	public bool IsDropAllowedInRoot { get; set; }
	public IRecordSource RecordSource { get; }
}
