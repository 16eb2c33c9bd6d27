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
        public static Collections.IReadOnlyArray<Feature> App { get; } = Collections.ReadOnlyArray.Create(
            Feature.App_Lifecycle,
            Feature.App_Notification);

        /// <summary>
        /// Gets a read-only collection containing the basic default features.
        /// </summary>
        public static Collections.IReadOnlyArray<Feature> Basic { get; } = Collections.ReadOnlyArray.Create(
            Feature.App_Lifecycle,
            Feature.App_Events,
            Feature.App_Notification,
            Feature.Command_Execution,
            Feature.Case_Lifecycle,
            Feature.Guard_AssertionFailures,
            Feature.Guard_ThrownErrors,
            Feature.Guard_UnhandledErrors,
            Feature.Record_Create,
            Feature.Record_Update,
            Feature.Record_Delete);

        /// <summary>
        /// Gets a read-only collection containing the default debug log features.
        /// </summary>
        public static Collections.IReadOnlyArray<Feature> DebugLogDefaults { get; } = Collections.ReadOnlyArray.Create(
            Feature.App_Lifecycle,
            Feature.App_Events,
            Feature.App_Notification,
            Feature.Command_Execution,
            Feature.Case_Lifecycle,
            Feature.Guard_AssertionFailures,
            Feature.Guard_ThrownErrors,
            Feature.Guard_UnhandledErrors,
            Feature.Record_Create,
            Feature.Record_Update,
            Feature.Record_Delete,
            Feature.Media_Lifecycle,
            Feature.Media_Playback,
            Feature.Presentation_DisplaySetup,
            Feature.Presentation_Modes,
            Feature.Presentation_Scene_Playback);

    }
}
