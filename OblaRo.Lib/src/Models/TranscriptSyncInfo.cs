/*
 * Records the outcome of a synchronization run: who ran it and with what version, when it ran, how
 * long it took, the page-line range and time range it covered, a set of line counts, a percent and
 * a score. The type is a SerializableObject. FillSerializableFields registers each property by
 * name with a getter and a setter, which is how the base class reads and writes the values.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

using MvvmCross.ViewModels;

using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.Models;
using OblaRo.Utils;

namespace OblaRo.Models
{
    public class TranscriptSyncInfo
        : SerializableObject<TranscriptSyncInfo>
    {
        /// <summary>
        /// Passes DataObjectType.Unknown to the base and sets nothing else. The two strings start
        /// empty, and the other properties start null or zero until they are set or loaded.
        /// </summary>
        public TranscriptSyncInfo()
            : base(DataObjectType.Unknown)
        {
        }

        /*****************************************************************************/
        protected override void FillSerializableFields(IDataFields fields)
        {
            // Calls the base first, so its own fields are registered along with the ones added
            // here.
            base.FillSerializableFields(fields);

            // Every property declared below is registered in this chain, so a new property needs
            // its own Add. Each name comes from nameof, so renaming a property also changes the
            // name it is registered under.
            fields.ForType<TranscriptSyncInfo>()

                .Add(nameof(SynchedBy),
                            r => r.SynchedBy,
                            (r, v) => r.SynchedBy = v)

                .Add(nameof(SynchedByVersion),
                            r => r.SynchedByVersion,
                            (r, v) => r.SynchedByVersion = v)

                .Add(nameof(SynchedOn),
                            r => r.SynchedOn,
                            (r, v) => r.SynchedOn = v)

                .Add(nameof(SynchedTranscriptRange),
                            r => r.SynchedTranscriptRange,
                            (r, v) => r.SynchedTranscriptRange = v)

                .Add(nameof(SynchedVideoRange),
                            r => r.SynchedVideoRange,
                            (r, v) => r.SynchedVideoRange = v)

                .Add(nameof(SynchRuntime),
                            r => r.SynchRuntime,
                            (r, v) => r.SynchRuntime = v)

                .Add(nameof(SynchRate),
                            r => r.SynchRate,
                            (r, v) => r.SynchRate = v)

                .Add(nameof(SynchableLineCountInRange),
                            r => r.SynchableLineCountInRange,
                            (r, v) => r.SynchableLineCountInRange = v)

                .Add(nameof(MaxContiguousSkippedLineCount),
                            r => r.MaxContiguousSkippedLineCount,
                            (r, v) => r.MaxContiguousSkippedLineCount = v)

                .Add(nameof(MaxContiguousSkippedLineRange),
                            r => r.MaxContiguousSkippedLineRange,
                            (r, v) => r.MaxContiguousSkippedLineRange = v)

                .Add(nameof(SynchedLineCount),
                            r => r.SynchedLineCount,
                            (r, v) => r.SynchedLineCount = v)

                .Add(nameof(SkippedLineCount),
                            r => r.SkippedLineCount,
                            (r, v) => r.SkippedLineCount = v)

                .Add(nameof(UnsynchedBeginLineCount),
                            r => r.UnsynchedBeginLineCount,
                            (r, v) => r.UnsynchedBeginLineCount = v)

                .Add(nameof(UnsynchedEndLineCount),
                            r => r.UnsynchedEndLineCount,
                            (r, v) => r.UnsynchedEndLineCount = v)

                .Add(nameof(TotalLineCount),
                            r => r.TotalLineCount,
                            (r, v) => r.TotalLineCount = v)

                .Add(nameof(SynchableLinePercent),
                            r => r.SynchableLinePercent,
                            (r, v) => r.SynchableLinePercent = v)

                .Add(nameof(Score),
                            r => r.Score,
                            (r, v) => r.Score = v);
        }

        /// <summary>
        /// Nullable, so null means the value was never set.
        /// </summary>
        public DateTime? SynchedOn { get; set; }

        public TimeSpan? SynchRuntime { get; set; }

        public float? SynchRate { get; set; }

        public PageLineRange? SynchedTranscriptRange { get; set; }

        public TimeRange? SynchedVideoRange { get; set; }

        /// <summary>
        /// Unlike the nullable counts below, this one and the next are plain ints, so an unset
        /// value reads as 0 rather than null.
        /// </summary>
        public int SynchableLineCountInRange { get; set; }

        public int MaxContiguousSkippedLineCount { get; set; }

        public PageLineRange? MaxContiguousSkippedLineRange { get; set; }

        /// <summary>
        /// This count and the next four are nullable, so null stays distinct from a real count of
        /// zero.
        /// </summary>
        public int? SynchedLineCount { get; set; }

        public int? SkippedLineCount { get; set; }

        public int? UnsynchedBeginLineCount { get; set; }

        public int? UnsynchedEndLineCount { get; set; }

        public int? TotalLineCount { get; set; }

        public float? SynchableLinePercent { get; set; }

        /// <summary>
        /// Not nullable, so an unset score reads as 0.
        /// </summary>
        public float Score { get; set; }

        /// <summary>
        /// Starts as the empty string rather than null, as does SynchedByVersion below.
        /// </summary>
        public string SynchedBy {get; set; } = string.Empty;

        public string SynchedByVersion { get; set; } = string.Empty;
    }
}
