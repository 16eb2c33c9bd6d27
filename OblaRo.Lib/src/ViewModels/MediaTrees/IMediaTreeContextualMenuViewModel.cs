/*
 * Contextual menu contract for a media tree. It targets an IMediaTreeViewModel and exposes
 * read-only flags for which option groups and document cleanup apply. It also has a settable
 * auto-advance flag and adds the selection to a notebook.
 */
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Data;
using OblaRo.Settings;

namespace OblaRo.ViewModels.MediaTrees
{
    public interface IMediaTreeContextualMenuViewModel : IContextualMenuViewModel
    {
        Task AddSelectedToNotebook(OblaRo.Models.Notebook notebook);
        IMediaTreeViewModel Target { get; }
        bool HasMediaScriptOptions { get; }
        bool HasScriptOptions { get; }
        bool HasDesignationScriptOptions { get; }
        bool HasDesignationSceneOptions { get; }
        bool HasAVSegmentOptions { get; }
        bool CanCleanupDocuments { get; }
        bool CanAutoAdvance { get; set; }
    }
}
