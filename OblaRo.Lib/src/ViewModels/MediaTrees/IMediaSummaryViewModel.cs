/*
 * Contract for a media summary view model built from case records, exposing the summary text and a
 * Clear method.
 */
using MvvmCross;
using MvvmCross.ViewModels;
using OblaRo.Models;
using OblaRo.Collections;

namespace OblaRo.ViewModels.MediaTrees
{
    public interface IMediaSummaryViewModel : IViewModel
    {
        void Clear();
        string SummaryText { get; }
        IReadOnlyArray<ICaseRecord> Records { get; set; }
    }
}
