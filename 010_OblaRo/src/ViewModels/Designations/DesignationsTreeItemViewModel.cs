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
		public ITranscriptToolkit TranscriptToolkit => base.TranscriptToolkit;

		public DesignationsTreeItemViewModel(Func<string, IFilesystemItem> filesystemItemFactory, IMediaProvider mediaProvider, ITranscriptToolkit transcriptToolkit, IPdfToolkit pdfToolkit, IDataContext dataContext, IMediaTreeContext treeContext, ITreeItemContext viewModelContext) : base(filesystemItemFactory, mediaProvider, transcriptToolkit, pdfToolkit, dataContext, treeContext, viewModelContext)
		{
		}

		protected override void OnItemChanged()
		{
			this.UpdateDisplayName();
			base.OnItemChanged();
		}

		// Children are ordered by the comparison below.
		protected override Comparison<ITreeRecordViewModel> CreateChildComparison()
		{
			return this.ChildComparison;
		}

		// Scenes sort by DisplayOrder first; ties and any other records fall back to PrimaryKey.
		private int ChildComparison(ITreeRecordViewModel x, ITreeRecordViewModel y)
		{
			ICaseRecord caseRecord = x?.Item;
			ICaseRecord caseRecord1 = y?.Item;
			if (caseRecord is DesignationScene && caseRecord1 is DesignationScene)
			{
				int num = ((DesignationScene)caseRecord).DisplayOrder.CompareTo(((DesignationScene)caseRecord1).DisplayOrder);
				if (num != 0)
				{
					return num;
				}
			}
			// A null item or null key takes int.MaxValue, so those rows sort after every keyed
			// row.
			return (caseRecord?.PrimaryKey ?? int.MaxValue).CompareTo(caseRecord1?.PrimaryKey ?? int.MaxValue);
		}

		private void UpdateDisplayName()
		{
        }
	}
}
