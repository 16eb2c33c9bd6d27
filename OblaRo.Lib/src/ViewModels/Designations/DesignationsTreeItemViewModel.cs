/*
 * Tree item for designation records that orders its children. Two DesignationScene items sort by
 * DisplayOrder, and ties or any other records sort by primary key.
 */
using System;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;
using Autofac.Builder;
using OblaRo.Comparers;

namespace OblaRo.ViewModels.Designations
{
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IDesignationsTreeItemViewModel) })]
	public class DesignationsTreeItemViewModel : TreeRecordViewModel, IDesignationsTreeItemViewModel
	{
		// Re-exposes the base toolkit as a public member.
		public ITranscriptToolkit TranscriptToolkit => base.TranscriptToolkit;

		public DesignationsTreeItemViewModel(Func<string, IFilesystemItem> filesystemItemFactory, IMediaProvider mediaProvider, ITranscriptToolkit transcriptToolkit, IPdfToolkit pdfToolkit, IDataContext dataContext, IMediaTreeContext treeContext, ITreeItemContext viewModelContext) : base(filesystemItemFactory, mediaProvider, transcriptToolkit, pdfToolkit, dataContext, treeContext, viewModelContext)
		{
		}

		protected override void OnItemChanged()
		{
			this.UpdateDisplayName();
			base.OnItemChanged();
		}

		protected override Comparison<ITreeRecordViewModel> CreateChildComparison()
		{
			return this.ChildComparison;
		}

		// A null item or record counts as int.MaxValue, so it sorts last. For example, scenes with
		// DisplayOrder 2 and 1 give the order-1 scene first. With equal orders and keys 5 and 3,
		// key 3 comes first.
		private int ChildComparison(ITreeRecordViewModel x, ITreeRecordViewModel y)
		{
			ICaseRecord xRecord = x?.Item;
			ICaseRecord yRecord = y?.Item;
			if (xRecord is DesignationScene && yRecord is DesignationScene)
			{
				int order = ((DesignationScene)xRecord).DisplayOrder.CompareTo(((DesignationScene)yRecord).DisplayOrder);
				if (order != 0)
				{
					return order;
				}
			}
			return (xRecord?.PrimaryKey ?? int.MaxValue).CompareTo(yRecord?.PrimaryKey ?? int.MaxValue);
		}

		private void UpdateDisplayName()
		{
        }
	}
}
