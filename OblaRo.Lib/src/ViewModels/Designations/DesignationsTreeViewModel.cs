/*
 * Designation-list tree view over DesignationScript data. It passes its context to the media tree
 * base, turns off selection on that context and sets the display name.
 */
using Autofac.Builder;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Extensions;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations
{
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IDesignationsTreeViewModel) })]
	public class DesignationsTreeViewModel : MediaTreeViewModelBase<DesignationScript>, IDesignationsTreeViewModel
	{
		public ITranscriptToolkit TranscriptToolkit { get; }

        public DesignationsTreeViewModel(ITranscriptToolkit transcriptToolkit, IMediaTreeContext<IDesignationsTreeItemRootViewModel, DesignationScript, IDesignationsTreeItemViewModel> viewModelContext)
			// The registered context (a MediaTreeContextBase) is also the media tree context of
			// its root data, which the base works with.
			: base((IMediaTreeContextBase<DesignationScript>)viewModelContext)
		{
			// Selection is switched off on the context object passed in, after the base
			// constructor has already received it.
			viewModelContext.SelectionMode = TreeSelectionMode.None;
			this.TranscriptToolkit = transcriptToolkit;

			this.DisplayName = "Designation Lists";
		}    
    }
}
