using System;

namespace OblaRo
{
    /// <summary>
    /// Fixed feature sets; DebugLogDefaults is Basic plus the media and presentation features, so
    /// edits to Basic may need mirroring there.
    /// </summary>
    public static class Features
    {
        /// <summary>
        /// Gets a read-only collection containing all features.
        /// </summary>
        public static Collections.IReadOnlyArray<Feature> All { get; } =
            Collections.ReadOnlyArray.ToReadOnly<Feature>(Enum.GetValues(typeof(Feature)));

        /// <summary>
        /// Gets a read-only collection containing all application level features.
        /// </summary>
        public static Collections.IReadOnlyArray<LogAspect> App { get; } = Collections.ReadOnlyArray.Create(
            LogAspect.App_Lifecycle,
            LogAspect.App_Notification);

        /// <summary>
        /// Gets a read-only collection containing the basic default features.
        /// </summary>
        public static Collections.IReadOnlyArray<LogAspect> Basic { get; } = Collections.ReadOnlyArray.Create(
            LogAspect.App_Lifecycle,
            LogAspect.App_Events,
            LogAspect.App_Notification,
            LogAspect.Command_Execution,
            LogAspect.Case_Lifecycle,
            LogAspect.Guard_AssertionFailures,
            LogAspect.Guard_ThrownErrors,
            LogAspect.Guard_UnhandledErrors,
            LogAspect.Record_Create,
            LogAspect.Record_Update,
            LogAspect.Record_Delete);

        /// <summary>
        /// Gets a read-only collection containing the default debug log features.
        /// </summary>
        public static Collections.IReadOnlyArray<LogAspect> DebugLogDefaults { get; } = Collections.ReadOnlyArray.Create(
            LogAspect.App_Lifecycle,
            LogAspect.App_Events,
            LogAspect.App_Notification,
            LogAspect.Command_Execution,
            LogAspect.Case_Lifecycle,
            LogAspect.Guard_AssertionFailures,
            LogAspect.Guard_ThrownErrors,
            LogAspect.Guard_UnhandledErrors,
            LogAspect.Record_Create,
            LogAspect.Record_Update,
            LogAspect.Record_Delete,
            LogAspect.Media_Lifecycle,
            LogAspect.Media_Playback,
            LogAspect.Presentation_DisplaySetup,
            LogAspect.Presentation_Modes,
            LogAspect.Presentation_Scene_Playback);

    }
}
