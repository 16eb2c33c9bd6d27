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
using OblaRo.Presenters;
using OblaRo.Threading;
using OblaRo.Shared;
using OblaRo.Implementation;
using OblaRo.Motion;
using OblaRo.Implementation.Commands;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Diagnostics;
using OblaRo.ViewModels.Edit;
using OblaRo.ViewModels.Media;
using OblaRo.ViewModels.Search;
using NullService = OblaRo.NullExport.ImplementationExportAttribute;
using Humanizer;
using OblaRo.Data;
using OblaRo.Extensions;
using F = OblaRo.Settings.ApplicationSettings;
using ObservableDictionary = OblaRo.Collections.ObservableDictionary<string, bool>;

namespace OblaRo.ViewModels.MediaTrees
{
    /// <summary>
    /// Media tree tab with search and local filtering.
    /// </summary>
    public interface IMediaTabViewModel : IMediaTreeViewModel
    {
        /// <summary>
        /// Returns whether a result was found and shown.
        /// </summary>
        Task<bool> ShowFirstSearchResult();
        void ClearLocalSearchFilter();
        string SearchText { get; set; }
        bool HasSearchText { get; }
        string SearchStatus { get; }
        bool IsSearchBarVisible { get; set; }
        /// <summary>
        /// Selects between a local filter of this tree and a wider search.
        /// </summary>
        bool IsSearchLocal { get; set; }
        /// <summary>
        /// True while a search runs or a filter is applied. It is not tied to SearchText alone.
        /// </summary>
        bool IsSearchingOrFiltered { get; }
    }
}
