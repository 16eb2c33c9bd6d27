using OblaRo.Extensions;
using OblaRo.ViewModels.Designations;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Designations;

[DockablePresentation(Position = DockPosition.DockedBottom)]
[ServiceRegistration]
public partial class TranscriptSyncStatusView : TranscriptSyncStatusViewBase
{
    public TranscriptSyncStatusView()
    {
        InitializeComponent();
    }

}

/// <summary>
/// Base class bound to ITranscriptSyncStatusViewModel, docked at the bottom by the derived view.
/// </summary>
public abstract class TranscriptSyncStatusViewBase : DockableViewBase<ITranscriptSyncStatusViewModel>;
