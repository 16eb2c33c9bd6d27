/*
 * Named, fixed groups of LogAspect values, each built once as a static read-only list.
 */
using System.Collections.Generic;
using OblaRo.Collections;

namespace OblaRo
{
    public static class LogAspects
    {
        /// <summary>
        /// Holds every member of the enum, read through Enum.GetValues, so new enum members join
        /// this set automatically.
        /// </summary>
        public static IReadOnlyList<LogAspect> All { get; } = Enum.GetValues(typeof(LogAspect)).ToReadOnly<LogAspect>();

        /// <summary>
        /// Holds only the lifecycle and notification aspects; unlike Basic, it leaves out
        /// App_Events.
        /// </summary>
        public static IReadOnlyList<LogAspect> App { get; } = ReadOnlyArray.Create(new[]
        {
            LogAspect.App_Lifecycle, LogAspect.App_Notification
        });

        public static IReadOnlyList<LogAspect> Basic { get; } = ReadOnlyArray.Create(new[] {
            LogAspect.App_Lifecycle, LogAspect.App_Events, LogAspect.App_Notification, LogAspect.Command_Execution,
            LogAspect.Case_Lifecycle, LogAspect.Guard_AssertionFailures, LogAspect.Guard_ThrownErrors, LogAspect.Guard_UnhandledErrors,
            LogAspect.Record_Create, LogAspect.Record_Update, LogAspect.Record_Delete
        });

        /// <summary>
        /// Basic plus the media and presentation aspects; the Basic entries are repeated here
        /// rather than derived, so a change to Basic has to be copied here by hand.
        /// </summary>
        public static IReadOnlyList<LogAspect> DebugLogDefaults { get; } = ReadOnlyArray.Create(new[] {
            LogAspect.App_Lifecycle, LogAspect.App_Events, LogAspect.App_Notification, LogAspect.Command_Execution,
            LogAspect.Case_Lifecycle, LogAspect.Guard_AssertionFailures, LogAspect.Guard_ThrownErrors, LogAspect.Guard_UnhandledErrors,
            LogAspect.Record_Create, LogAspect.Record_Update, LogAspect.Record_Delete,
            LogAspect.Media_Lifecycle, LogAspect.Media_Playback,
            LogAspect.Presentation_DisplaySetup, LogAspect.Presentation_Modes, LogAspect.Presentation_Scene_Playback
        });

        public static IReadOnlyList<LogAspect> CaseActivity_DatabaseChanges { get; } = ReadOnlyArray.Create(new[] {
            LogAspect.Record_Create, LogAspect.Record_Update, LogAspect.Record_Delete
        });

        public static IReadOnlyList<LogAspect> CaseActivity_CommandExecution { get; } = ReadOnlyArray.Create(new[] {
            LogAspect.Command_Execution
        });

        /// <summary>
        /// The union of CaseActivity_CommandExecution and CaseActivity_DatabaseChanges, listed out
        /// in full.
        /// </summary>
        public static IReadOnlyList<LogAspect> CaseActivity_All { get; } = ReadOnlyArray.Create(new[] {
            LogAspect.Command_Execution,
            LogAspect.Record_Create, LogAspect.Record_Update, LogAspect.Record_Delete
        });
    }
}
