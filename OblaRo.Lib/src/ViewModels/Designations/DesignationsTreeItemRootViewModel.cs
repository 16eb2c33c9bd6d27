/*
 * Root item of the designations tree. It holds the record source it is given, sets AutoLoadRoot to
 * false, and otherwise inherits the designations tree item behaviour.
 */
using System;
using System.Data.Common;
using MvvmCross.Commands;
using OblaRo.Threading;
using OblaRo.Services;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Transcripts;
using OblaRo.Drawing;
using Autofac.Builder;
using System.Linq.Expressions;
using OblaRo.Extensions;

#nullable enable

namespace OblaRo.ViewModels.Designations
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IDesignationsTreeItemRootViewModel) })]
    public class DesignationsTreeItemRootViewModel : DesignationsTreeItemViewModel, IDesignationsTreeItemRootViewModel
    {
        public DesignationsTreeItemRootViewModel(IRecordSource recordSource, Func<string, IFilesystemItem> filesystemItemFactory, IMediaProvider mediaProvider, ITranscriptToolkit transcriptToolkit, IPdfToolkit pdfToolkit, IDataContext dataContext, IMediaTreeContext treeContext, ITreeItemContext viewModelContext)
            : base(filesystemItemFactory, mediaProvider, transcriptToolkit, pdfToolkit, dataContext, treeContext, viewModelContext)
        {
            this.RecordSource = recordSource;
            this.AutoLoadRoot = false;
        }

        // Has no body, so calling it leaves the item's sorting unchanged.
        public void RefreshSorter()
        {
        }

        public IRecordSource RecordSource { get; }

        // Always reports false; the setter discards any value assigned.
        public bool IsDropAllowedInRoot
        {
            get { return false; }
            set { }
        }
    }
}
