using System.Collections.Generic;

namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// The view model for the database tools.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IDatabaseToolsViewModel))]
public class DatabaseToolsViewModel : DialogViewModelBase, IDatabaseToolsViewModel
{
    private IDatabaseToolViewModel? _selectedModel;
    private readonly IReadOnlyCollection<IDatabaseToolViewModel> _models;

    /// <summary>
    /// Initializes a new instance of the <see cref="DatabaseToolsViewModel"/> class.
    /// </summary>
    public DatabaseToolsViewModel(IDatabaseOptimizeViewModel optimizeModel,
        IDatabaseBackupViewModel backupModel, 
        IDatabaseFirstAidViewModel firstAidModel,
        IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        this.DisplayName = "Database Tools";

        this.OptimizeModel = optimizeModel;
        this.BackupModel = backupModel;
        this.FirstAidModel = firstAidModel;

        // The tool models are kept in one list so they can all be handled together.
        _models = new List<IDatabaseToolViewModel>
        {
            this.OptimizeModel,
            this.BackupModel,
            this.FirstAidModel
        };

        // Every tool starts hidden. A tool becomes visible only through SelectedToolModel, so
        // nothing shows until a selection is made.
        foreach (var m in _models)
            m.IsVisible = false;
    }

    /// <summary>
    /// Select the specified tool view model.
    /// </summary>
    public void SelectTool(IDatabaseToolViewModel model)
    {
        // The model is not checked against the three tools held here. Any instance passed in is
        // made visible.
        this.SelectedToolModel = model;
    }

    /// <summary>
    /// The optimize view model.
    /// </summary>
    public IDatabaseOptimizeViewModel OptimizeModel { get; }

    /// <summary>
    /// The backup view model.
    /// </summary>
    public IDatabaseBackupViewModel BackupModel { get; }

    /// <summary>
    /// The first aid view model.
    /// </summary>
    public IDatabaseFirstAidViewModel FirstAidModel { get; }

    /// <summary>
    /// The selected tool view model.
    /// </summary>
    public IDatabaseToolViewModel? SelectedToolModel
    {
        get => _selectedModel;
        set
        {
            // Hiding the old tool before showing the new one keeps at most one tool visible.
            // Setting the selection to null hides every tool.
            if (this.Notifier.SetProperty(ref _selectedModel, value, out var old))
            {
                if (old != null)
                    old.IsVisible = false;

                if (value != null)
                    value.IsVisible = true;

                // HasSelectedToolModel depends only on the selection, so it is notified on every
                // change.
                this.OnPropertyChanged(nameof(this.HasSelectedToolModel));
                this.OnPropertyChanged(nameof(this.SelectedToolModel));
            }
        }
    }

    /// <summary>
    /// Indicates whether or not a tool view model is selected.
    /// </summary>
    public bool HasSelectedToolModel => this.SelectedToolModel != null;
}
