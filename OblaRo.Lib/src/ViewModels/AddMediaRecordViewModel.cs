using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels
{
    /// <summary>
    /// The media tree's add-media dialog: each entry the user adds becomes a child of TargetRecord
    /// at TargetChildIndex, and the index moves past it so the next entry follows. A designation
    /// entry is a page:line range, a clip entry a "start, end" time range, either led by the media
    /// ID of the deposition or segment when the target does not give it; a media ID entry names
    /// the media to add.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IAddMediaRecordViewModel))]
    public class AddMediaRecordViewModel : CaseScopedDialogViewModel, IAddMediaRecordViewModel
    {
        private delegate bool TryParseEntry<T>(string? text, out T value);

        public AddMediaRecordViewModel(ICaseContext caseContext, ITranscriptToolkit transcriptToolkit, IViewModelContext viewModelContext)
            : base(caseContext, viewModelContext)
        {
            TranscriptToolkit = transcriptToolkit;
            SourceType = AddMediaBy.Clip;
        }

        private ITranscriptToolkit TranscriptToolkit { get; }

        #region Operations

        /// <summary>
        /// Adds the current entry. On success the entry is cleared; otherwise Error tells why and
        /// nothing is written.
        /// </summary>
        public async Task AddCurrent()
        {
            Error = null;
            var entry = Entry?.Trim();
            if (string.IsNullOrEmpty(entry))
            {
                Error = "Enter " + EntryCaption.ToLowerInvariant() + ".";
                return;
            }
            if (TargetRecord is not { } target)
            {
                Error = "There is no list to add to.";
                return;
            }

            IReadOnlyList<IChildRecord> added;
            using (var repo = await CaseContext.Repository.OpenReadWrite())
            {
                await target.LoadChildren(repo);
                var index = TargetChildIndex.Constrain(0, target.ChildCount);
                added = SourceType switch
                {
                    AddMediaBy.Designation => await AddDesignations(target, index, entry!, repo),
                    AddMediaBy.MediaId => await AddMedia(target, index, entry!, repo),
                    _ => await AddClip(target, index, entry!, repo),
                };
                if (added.Count == 0)
                {
                    return;
                }
                await repo.CommitChanges();
                TargetChildIndex = index + added.Count;
            }

            Entry = null;
            ViewModelContext.AppMessenger.Notify(
                $"Added {string.Join(", ", added.Select(a => $"'{a.GetLabel()}'"))} to '{target.GetLabel()}'");
        }

        /// <summary>
        /// The lines of the range in the deposition's transcript become designation scenes, one
        /// per video segment they run in.
        /// </summary>
        private async Task<IReadOnlyList<IChildRecord>> AddDesignations(IParentRecord target, int index, string entry, IRepositoryReadWriteContext repo)
        {
            if (target is not DesignationScript script)
            {
                Error = "Designations can be added to designation lists only.";
                return [];
            }
            if (!TryParseWithMediaId<PageLineRange>(entry, PageLineRange.TryParse, out var mediaId, out var range))
            {
                Error = $"'{entry}' is not a page:line range such as 1:03-1:05.";
                return [];
            }

            // Without a media ID the transcript is the one of the designation next to the index.
            var source = mediaId is null ? FindNeighbourAttachment(script, index) : await FindMedia(mediaId, repo);
            var deposition = source?.FindL1Media() as Deposition;
            if (deposition is null)
            {
                Error = mediaId is null
                    ? "Enter the deposition's media ID before the range."
                    : $"'{mediaId}' is not a deposition.";
                return [];
            }

            // The toolkit's copy holds the transcript read when the case opened.
            deposition = TranscriptToolkit.Depositions.FirstOrDefault(d => d.DatabaseId == deposition.DatabaseId) ?? deposition;
            await repo.LoadChildren([deposition]);
            if (!deposition.TryGetTranscriptLines(out var lines))
            {
                Error = $"'{deposition.GetLabel()}' has no transcript.";
                return [];
            }
            var first = lines.FindLineIndex(range.Begin);
            var last = lines.FindLineIndex(range.End);
            if (first < 0 || last < first)
            {
                Error = $"The transcript of '{deposition.GetLabel()}' has no lines {range}.";
                return [];
            }

            var scenes = await TranscriptToolkit.InsertDesignationScenes(index, script, deposition, TranscriptToolkit.DefaultHighlighter,
                lines.Skip(first).Take(last - first + 1).ToReadOnly(), repo);
            if (scenes is null || scenes.Count == 0)
            {
                Error = $"Lines {range} are designated in this list already.";
                return [];
            }
            return scenes;
        }

        /// <summary>
        /// A clip of the time range: a child of the target segment, or, for a script, a clip of the
        /// segment added to it as a scene.
        /// </summary>
        private async Task<IReadOnlyList<IChildRecord>> AddClip(IParentRecord target, int index, string entry, IRepositoryReadWriteContext repo)
        {
            if (!TryParseWithMediaId<TimeRange>(entry, TimeRange.TryParse, out var mediaId, out var range) || range.Begin >= range.End)
            {
                Error = $"'{entry}' is not a start and end time such as 00:01:00, 00:01:30.";
                return [];
            }

            var source = mediaId is not null ? await FindMedia(mediaId, repo)
                : target is IScriptRecord script ? FindNeighbourAttachment(script, index)
                : target as IMediaRecord;
            var segment = source as AudiovisualSegment ?? (source as Clip)?.Parent;
            if (segment is null)
            {
                Error = mediaId is null
                    ? "Enter the audiovisual segment's media ID before the times."
                    : $"'{mediaId}' is not an audiovisual segment.";
                return [];
            }

            await segment.LoadChildren(repo);
            var clip = segment.CreateChild();
            var limit = clip.CreateLimit();
            limit.StartTime = range.Begin;
            limit.StopTime = range.End;
            limit.IsStartTuned = true;
            limit.IsStopTuned = true;
            limit.SegmentBarcodeId = segment.BarcodeId;
            clip.Limit = limit;
            ((IChildRecord)clip).Parent = segment;
            await repo.InsertChildren(segment, target == segment ? index : segment.ChildCount, clip.AsReadOnlyArrayOf<IChildRecord>());
            await repo.Save(limit);

            if (target == segment)
            {
                return [clip];
            }
            return await AddAttachment(target, index, clip, repo);
        }

        /// <summary>
        /// The media the ID names, as a notebook entry or a scene.
        /// </summary>
        private async Task<IReadOnlyList<IChildRecord>> AddMedia(IParentRecord target, int index, string entry, IRepositoryReadWriteContext repo)
        {
            var media = await FindMedia(entry, repo);
            if (media is null)
            {
                Error = $"The ID '{entry}' isn't a valid media source.";
                return [];
            }
            return await AddAttachment(target, index, media, repo);
        }

        private async Task<IReadOnlyList<IChildRecord>> AddAttachment(IParentRecord target, int index, IMediaRecord media, IRepositoryReadWriteContext repo)
        {
            if (!target.CanChildHaveAttachment(media))
            {
                Error = $"'{media.GetLabel()}' can't be added to '{target.GetLabel()}'.";
                return [];
            }

            var child = target.CreateChild();
            if (child is ISceneRecord scene)
            {
                scene.SetDefaults(AppSettings);
            }
            child.Parent = target;
            ((IRecordWithAttachment)child).Attachment = media;
            await repo.InsertChildren(target, index, child.AsReadOnlyArrayOf());
            return [child];
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The entry as a whole, else the words before a space as a media ID and the rest as the
        /// value; "Smith, John 1:03-1:05" gives "Smith, John" and 1:03-1:05.
        /// </summary>
        private static bool TryParseWithMediaId<T>(string entry, TryParseEntry<T> parse, out string? mediaId, out T value)
        {
            mediaId = null;
            if (parse(entry, out value))
            {
                return true;
            }
            for (var i = entry.IndexOf(' '); i > 0; i = entry.IndexOf(' ', i + 1))
            {
                if (parse(entry.Substring(i + 1), out value))
                {
                    mediaId = entry.Substring(0, i).Trim();
                    return true;
                }
            }
            return false;
        }

        private static async Task<IMediaRecord?> FindMedia(string mediaId, IRepositoryReadContext repo)
            => (await repo.FindByMediaId(mediaId)).FirstOrDefault();

        /// <summary>
        /// The attachment of the scene before the index, else of the one at it.
        /// </summary>
        private static IMediaRecord? FindNeighbourAttachment(IParentRecord script, int index)
        {
            var scenes = script.Children.ReadOnly.OfType<ISceneRecord>().ToReadOnly();
            return (index > 0 && index <= scenes.Count ? scenes[index - 1] : scenes.ElementAtOrDefault(index))?.Attachment;
        }

        #endregion

        #region Properties

        public IParentRecord? TargetRecord
        {
            get => _targetRecord;
            set => Notifier.SetProperty(ref _targetRecord, value);
        }

        public int TargetChildIndex
        {
            get => _targetChildIndex;
            set => Notifier.SetProperty(ref _targetChildIndex, value);
        }

        /// <summary>
        /// Sets the dialog's title and the caption of its entry.
        /// </summary>
        public AddMediaBy SourceType
        {
            get => _sourceType;
            set
            {
                _sourceType = value;
                (DisplayName, EntryCaption) = value switch
                {
                    AddMediaBy.Designation => ("Add Designations", "Page:line range"),
                    AddMediaBy.MediaId => ("Add Media IDs", "Media ID"),
                    _ => ("Add Clips", "Start, end time"),
                };
                OnPropertyChanged();
            }
        }

        public string EntryCaption
        {
            get => _entryCaption;
            private set => Notifier.SetProperty(ref _entryCaption, value);
        }

        public string? Entry
        {
            get => _entry;
            set => Notifier.SetProperty(ref _entry, value);
        }

        public string? Error
        {
            get => _error;
            set
            {
                if (!Notifier.SetProperty(ref _error, value)) return;

                OnPropertyChanged(nameof(HasError));
            }
        }

        public bool HasError => !string.IsNullOrEmpty(Error);

        private IParentRecord? _targetRecord;
        private int _targetChildIndex;
        private AddMediaBy _sourceType;
        private string _entryCaption = string.Empty;
        private string? _entry;
        private string? _error;

        #endregion
    }
}
