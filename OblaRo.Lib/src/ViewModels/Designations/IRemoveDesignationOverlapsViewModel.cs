/*
 * Contract for a dialog view model that takes media records and exposes the script records left
 * after designation overlaps are removed.
 */
using System.Collections.Generic;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations
{
    public interface IRemoveDesignationOverlapsViewModel : IDialogViewModel
    {
        IReadOnlyArray<IMediaRecord> Records { get; set; }
        IReadOnlyList<IScriptRecord> ScriptsWithOverlapsRemoved { get; }
        bool DoNotSave { get; set; }
    }

    public enum RemoveDesignationOverlapsMethod
    {
        /// <summary>
        /// Zero value, so an unset method reads as Unknown.
        /// </summary>
        Unknown,
        ByHighlighterPriority,
        ToOverlapHighlighter
    }
}
