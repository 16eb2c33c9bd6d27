/*
 * Extends the media tree contract with search. It adds search text, status and bar visibility, a
 * local-search switch with its clear method, and a combined searching-or-filtered flag.
 */
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using MvvmCross.Presenters;
using MvvmCross.Presenters.Hints;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Diagnostics;
using Humanizer;
using OblaRo.Data;
using OblaRo.Extensions;

namespace OblaRo.ViewModels.MediaTrees
{
    public interface IMediaTabViewModel : IMediaTreeViewModel
    {
        /// <summary>
        /// Asynchronous, and yields a bool to the caller.
        /// </summary>
        Task<bool> ShowFirstSearchResult();
        void ClearLocalSearchFilter();
        string SearchText { get; set; }
        bool HasSearchText { get; }
        string SearchStatus { get; }
        bool IsSearchBarVisible { get; set; }
        bool IsSearchLocal { get; set; }
        bool IsSearchingOrFiltered { get; }
    }
}
