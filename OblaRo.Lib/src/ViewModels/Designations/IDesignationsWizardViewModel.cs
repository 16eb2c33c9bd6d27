/*
 * Wizard dialog model that turns text and designation scripts into line models. It keeps those
 * lines in an observable list with an insertion index, offers record options for scripts,
 * depositions and highlighters, and validates all lines through ValidateLines.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;

namespace OblaRo.ViewModels.Designations;

public interface IDesignationsWizardViewModel : IDialogViewModel
{
    void ResetFilters();

    Task AddScript(DesignationScript script);

    Task AddScripts(IReadOnlyArray<DesignationScript> scripts);

    /// <summary>
    /// The two synchronous overloads build one line from text or from a script, while CreateLines
    /// is async, reads through a repository context and returns an array of lines for one script.
    /// </summary>
    IDesignationsWizardLineViewModel CreateLine(string text);

    IDesignationsWizardLineViewModel CreateLine(DesignationScript list);

    Task<IReadOnlyArray<IDesignationsWizardLineViewModel>> CreateLines(DesignationScript script, IRepositoryReadContext repo);

    bool ValidateLines();

    /// <summary>
    /// InsertionIndex is settable, while CurrentLineIndex is read-only.
    /// </summary>
    int InsertionIndex { get; set; }

    int CurrentLineIndex { get; }

    IReadOnlyArray<string> NonScriptIds { get; }

    IObservableList<IDesignationsWizardLineViewModel> Lines { get; }

    IReadOnlyArray<RecordOption<DesignationScript>> ScriptOptions { get; }

    IReadOnlyArray<RecordOption<Deposition>> DepositionOptions { get; }

    IReadOnlyArray<RecordOption<Highlighter>> HighlighterOptions { get; }

    IReadOnlyArray<Deposition> Depositions { get; }

    IReadOnlyArray<Highlighter> Highlighters { get; }

    bool SuppressInstructions { get; set; }

    bool ShowInstructions { get; set; }
}
