//------------------------------------------------------------------------------
// Strongly typed access to the strings in Resources.resx.
//------------------------------------------------------------------------------

namespace OblaRo.Properties {
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The application's localizable strings, looked up in the current UI culture.
    /// </summary>
    public class Resources {

        private static ResourceManager? resourceMan;

        internal Resources() {
        }

        public static ResourceManager ResourceManager {
            get {
                resourceMan ??= new ResourceManager("OblaRo.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        public static CultureInfo? Culture { get; set; }

        /// <summary>
        /// Looks up a string like "An unexpected error has occurred.".
        /// </summary>
        public static string Error_Unexpected => ResourceManager.GetString(nameof(Error_Unexpected), Culture)!;

        /// <summary>
        /// Looks up a string like "resources/ggml/{0}".
        /// </summary>
        public static string App_Server_GgmlPath => ResourceManager.GetString(nameof(App_Server_GgmlPath), Culture)!;

        public static string Path_StorageFolderPath => ResourceManager.GetString(nameof(Path_StorageFolderPath), Culture)!;

        public static string Path_LogFolderName => ResourceManager.GetString(nameof(Path_LogFolderName), Culture)!;

        public static string Path_LogFilename => ResourceManager.GetString(nameof(Path_LogFilename), Culture)!;

        public static string Path_TempFolderName => ResourceManager.GetString(nameof(Path_TempFolderName), Culture)!;

        public static string Path_ResourcesFolderName => ResourceManager.GetString(nameof(Path_ResourcesFolderName), Culture)!;

        public static string Path_EulaFilename => ResourceManager.GetString(nameof(Path_EulaFilename), Culture)!;

        public static string Path_DefaultSettingsFilename => ResourceManager.GetString(nameof(Path_DefaultSettingsFilename), Culture)!;

        public static string Path_SettingsFilename => ResourceManager.GetString(nameof(Path_SettingsFilename), Culture)!;

        public static string Path_DatabaseSchemaFolderName => ResourceManager.GetString(nameof(Path_DatabaseSchemaFolderName), Culture)!;

        public static string Path_WorkspaceFolderName => ResourceManager.GetString(nameof(Path_WorkspaceFolderName), Culture)!;

        public static string Path_LicenseFolderName => ResourceManager.GetString(nameof(Path_LicenseFolderName), Culture)!;

        /// <summary>
        /// Looks up a string like "OblaRo Presentation".
        /// </summary>
        public static string Presentation_OblaRoPresentation => ResourceManager.GetString(nameof(Presentation_OblaRoPresentation), Culture)!;

        /// <summary>
        /// Looks up a string like "(On Air)".
        /// </summary>
        public static string Presentation_OnAir => ResourceManager.GetString(nameof(Presentation_OnAir), Culture)!;

        /// <summary>
        /// Looks up a string like "No Media Selected".
        /// </summary>
        public static string Presentation_NoMediaSelected => ResourceManager.GetString(nameof(Presentation_NoMediaSelected), Culture)!;

        /// <summary>
        /// Looks up a string like "Publish".
        /// </summary>
        public static string Presentation_Publish => ResourceManager.GetString(nameof(Presentation_Publish), Culture)!;

        /// <summary>
        /// Looks up a string like "Stop Presenting".
        /// </summary>
        public static string Presentation_Stop => ResourceManager.GetString(nameof(Presentation_Stop), Culture)!;

        /// <summary>
        /// Looks up a string like "Blank".
        /// </summary>
        public static string Presentation_Toolbar_Blank => ResourceManager.GetString(nameof(Presentation_Toolbar_Blank), Culture)!;

        public static string Workspace_Filename_User => ResourceManager.GetString(nameof(Workspace_Filename_User), Culture)!;

        /// <summary>
        /// Looks up a string like "OK".
        /// </summary>
        public static string Caption_OK => ResourceManager.GetString(nameof(Caption_OK), Culture)!;

        /// <summary>
        /// Looks up a string like "No".
        /// </summary>
        public static string Caption_No => ResourceManager.GetString(nameof(Caption_No), Culture)!;

        /// <summary>
        /// Looks up a string like "Cancel".
        /// </summary>
        public static string Caption_Cancel => ResourceManager.GetString(nameof(Caption_Cancel), Culture)!;

        /// <summary>
        /// Looks up a string like "Continue".
        /// </summary>
        public static string Caption_Continue => ResourceManager.GetString(nameof(Caption_Continue), Culture)!;

        /// <summary>
        /// Looks up a string like "Recent".
        /// </summary>
        public static string Workspace_Recent => ResourceManager.GetString(nameof(Workspace_Recent), Culture)!;

        /// <summary>
        /// Looks up a string like "AnnotatePresent.ocws".
        /// </summary>
        public static string Workspace_Filename_AnnotatePresent => ResourceManager.GetString(nameof(Workspace_Filename_AnnotatePresent), Culture)!;

        /// <summary>
        /// Looks up a string like "ShowAll.ocws".
        /// </summary>
        public static string Workspace_Filename_ShowAll => ResourceManager.GetString(nameof(Workspace_Filename_ShowAll), Culture)!;

        /// <summary>
        /// Looks up a string like "OblaRo".
        /// </summary>
        public static string App_Name => ResourceManager.GetString(nameof(App_Name), Culture)!;

        /// <summary>
        /// Looks up a string like "Copyright © {0}".
        /// </summary>
        public static string App_Copyright => ResourceManager.GetString(nameof(App_Copyright), Culture)!;

        /// <summary>
        /// Looks up a string like "Media Bar".
        /// </summary>
        public static string MediaBar_Caption => ResourceManager.GetString(nameof(MediaBar_Caption), Culture)!;

        /// <summary>
        /// Looks up a string like "Dark Gray".
        /// </summary>
        public static string Theme_DarkGray => ResourceManager.GetString(nameof(Theme_DarkGray), Culture)!;

        /// <summary>
        /// Looks up a string like "DarkGray".
        /// </summary>
        public static string Theme_DarkGray_ClassName => ResourceManager.GetString(nameof(Theme_DarkGray_ClassName), Culture)!;

        /// <summary>
        /// Looks up a string like "Light Gray".
        /// </summary>
        public static string Theme_LightGray => ResourceManager.GetString(nameof(Theme_LightGray), Culture)!;

        /// <summary>
        /// Looks up a string like "LightGray".
        /// </summary>
        public static string Theme_LightGray_ClassName => ResourceManager.GetString(nameof(Theme_LightGray_ClassName), Culture)!;

        /// <summary>
        /// Looks up a string like "Searching...".
        /// </summary>
        public static string MediaBar_Search_Searching => ResourceManager.GetString(nameof(MediaBar_Search_Searching), Culture)!;

        /// <summary>
        /// Looks up a string like "all media".
        /// </summary>
        public static string MediaBar_Search_AllMedia => ResourceManager.GetString(nameof(MediaBar_Search_AllMedia), Culture)!;

        /// <summary>
        /// Looks up a string like "No matches found in {0}".
        /// </summary>
        public static string MediaBar_Search_NoMatchesFoundIn => ResourceManager.GetString(nameof(MediaBar_Search_NoMatchesFoundIn), Culture)!;

        /// <summary>
        /// Looks up a string like "match".
        /// </summary>
        public static string MediaBar_Search_Match => ResourceManager.GetString(nameof(MediaBar_Search_Match), Culture)!;

        /// <summary>
        /// Looks up a string like "{0} found in {1}".
        /// </summary>
        public static string MediaBar_Search_MatchesFoundIn => ResourceManager.GetString(nameof(MediaBar_Search_MatchesFoundIn), Culture)!;

        /// <summary>
        /// Looks up a string like "Set as Target Notebook".
        /// </summary>
        public static string MediaBar_SetLiveNotebook => ResourceManager.GetString(nameof(MediaBar_SetLiveNotebook), Culture)!;

        /// <summary>
        /// Looks up a string like "Add Media".
        /// </summary>
        public static string MediaRegistration_TitleAddMedia => ResourceManager.GetString(nameof(MediaRegistration_TitleAddMedia), Culture)!;

        /// <summary>
        /// Looks up a string like "Error".
        /// </summary>
        public static string MediaRegistration_TitleError => ResourceManager.GetString(nameof(MediaRegistration_TitleError), Culture)!;

        /// <summary>
        /// Looks up a string like "No media was selected to add.".
        /// </summary>
        public static string MediaRegistration_ErrorNoMedia => ResourceManager.GetString(nameof(MediaRegistration_ErrorNoMedia), Culture)!;

        /// <summary>
        /// Looks up a string like "Some of the selected files cannot be added as media.".
        /// </summary>
        public static string MediaRegistration_ErrorInvalidMedia => ResourceManager.GetString(nameof(MediaRegistration_ErrorInvalidMedia), Culture)!;

        /// <summary>
        /// Looks up a string like "Continue".
        /// </summary>
        public static string MediaRegistration_RegistrationDialog_ContinueCaption => ResourceManager.GetString(nameof(MediaRegistration_RegistrationDialog_ContinueCaption), Culture)!;

        /// <summary>
        /// Looks up a string like "Resolve Conflicts".
        /// </summary>
        public static string MediaRegistration_RegistrationDialog_ResolveConflictsCaption => ResourceManager.GetString(nameof(MediaRegistration_RegistrationDialog_ResolveConflictsCaption), Culture)!;

        /// <summary>
        /// Looks up a string like "page".
        /// </summary>
        public static string MediaRegistration_RegistrationDialog_CountPage => ResourceManager.GetString(nameof(MediaRegistration_RegistrationDialog_CountPage), Culture)!;

        /// <summary>
        /// Looks up a string like "document".
        /// </summary>
        public static string MediaRegistration_RegistrationDialog_CountDocument => ResourceManager.GetString(nameof(MediaRegistration_RegistrationDialog_CountDocument), Culture)!;

        /// <summary>
        /// Looks up a string like "All conflicts are resolved. Do you want to proceed?".
        /// </summary>
        public static string MediaRegistration_ConflictsResolved_DoYouWantToProceed => ResourceManager.GetString(nameof(MediaRegistration_ConflictsResolved_DoYouWantToProceed), Culture)!;

        /// <summary>
        /// Looks up a string like "Bates Number Conflict".
        /// </summary>
        public static string MediaRegistration_ConflictBates_TitleBatesNumberConflict => ResourceManager.GetString(nameof(MediaRegistration_ConflictBates_TitleBatesNumberConflict), Culture)!;
    

        /// <summary>
        /// Looks up a string like "Contact OblaRo".
        /// </summary>
        public static string About_ContactOblaRo => ResourceManager.GetString(nameof(About_ContactOblaRo), Culture)!;

        /// <summary>
        /// Looks up a string like "https://support.example/contact".
        /// </summary>
        public static string About_ContactUrl => ResourceManager.GetString(nameof(About_ContactUrl), Culture)!;

        /// <summary>
        /// Looks up a string like "Exit OblaRo".
        /// </summary>
        public static string App_ExitOblaRo => ResourceManager.GetString(nameof(App_ExitOblaRo), Culture)!;

        /// <summary>
        /// Looks up a string like "https://support.example/".
        /// </summary>
        public static string App_SupportUri => ResourceManager.GetString(nameof(App_SupportUri), Culture)!;

        /// <summary>
        /// Looks up a string like "https://updates.example/{0}/updates.json".
        /// </summary>
        public static string App_UpdatesUri => ResourceManager.GetString(nameof(App_UpdatesUri), Culture)!;

        /// <summary>
        /// Looks up a string like "https://updates.example/".
        /// </summary>
        public static string App_UpdatesRoot => ResourceManager.GetString(nameof(App_UpdatesRoot), Culture)!;

        /// <summary>
        /// Looks up a string like "https://help.example/help.json".
        /// </summary>
        public static string App_HelpConfigUri => ResourceManager.GetString(nameof(App_HelpConfigUri), Culture)!;

        /// <summary>
        /// Looks up a string like "New Case".
        /// </summary>
        public static string Case_NewCase => ResourceManager.GetString(nameof(Case_NewCase), Culture)!;

        /// <summary>
        /// Looks up a string like "Open Case".
        /// </summary>
        public static string Case_OpenCase => ResourceManager.GetString(nameof(Case_OpenCase), Culture)!;

        /// <summary>
        /// Looks up a string like "No case database could be found in the case folder '{0}'.".
        /// </summary>
        public static string Case_OpenCase_ErrorInvalidRepositoryPath => ResourceManager.GetString(nameof(Case_OpenCase_ErrorInvalidRepositoryPath), Culture)!;

        /// <summary>
        /// Looks up a string like "The case folder '{0}' could not be found.".
        /// </summary>
        public static string Case_OpenCase_ErrorInvalidCasePath => ResourceManager.GetString(nameof(Case_OpenCase_ErrorInvalidCasePath), Culture)!;

        /// <summary>
        /// Looks up a string like "The case folder '{0}' could not be found. Do you want to ...".
        /// </summary>
        public static string Case_OpenCase_ErrorRecentCaseNotFoundDialog_Message => ResourceManager.GetString(nameof(Case_OpenCase_ErrorRecentCaseNotFoundDialog_Message), Culture)!;

        /// <summary>
        /// Looks up a string like "Case Not Found".
        /// </summary>
        public static string Case_OpenCase_ErrorRecentCaseNotFoundDialog_Title => ResourceManager.GetString(nameof(Case_OpenCase_ErrorRecentCaseNotFoundDialog_Title), Culture)!;

        /// <summary>
        /// Looks up a string like "Remove".
        /// </summary>
        public static string Case_OpenCase_ErrorRecentCaseNotFoundDialog_RemoveFromRecents => ResourceManager.GetString(nameof(Case_OpenCase_ErrorRecentCaseNotFoundDialog_RemoveFromRecents), Culture)!;

        /// <summary>
        /// Looks up a string like "Keep".
        /// </summary>
        public static string Case_OpenCase_ErrorRecentCaseNotFoundDialog_DoNotRemoveFromRecents => ResourceManager.GetString(nameof(Case_OpenCase_ErrorRecentCaseNotFoundDialog_DoNotRemoveFromRecents), Culture)!;

        /// <summary>
        /// Looks up a string like "oc_dbase".
        /// </summary>
        public static string Database_FilenameWithoutExtension => ResourceManager.GetString(nameof(Database_FilenameWithoutExtension), Culture)!;

        /// <summary>
        /// Looks up a string like "oc_dbase".
        /// </summary>
        public static string Database_SchemaFilenameWithoutExtension => ResourceManager.GetString(nameof(Database_SchemaFilenameWithoutExtension), Culture)!;

        /// <summary>
        /// Looks up a string like "Adding media failed.".
        /// </summary>
        public static string MediaRegistration_Error => ResourceManager.GetString(nameof(MediaRegistration_Error), Culture)!;

        /// <summary>
        /// Looks up a string like "Adding media...".
        /// </summary>
        public static string Notification_AddingMedia => ResourceManager.GetString(nameof(Notification_AddingMedia), Culture)!;

        /// <summary>
        /// Looks up a string like "Finished adding media.".
        /// </summary>
        public static string Notification_FinishedAddingMedia => ResourceManager.GetString(nameof(Notification_FinishedAddingMedia), Culture)!;

        /// <summary>
        /// Looks up a string like "Loading workspace '{0}'...".
        /// </summary>
        public static string Notification_LoadingWorkspace => ResourceManager.GetString(nameof(Notification_LoadingWorkspace), Culture)!;

        /// <summary>
        /// Looks up a string like "Opened case '{0}'.".
        /// </summary>
        public static string Notification_OpenedCase => ResourceManager.GetString(nameof(Notification_OpenedCase), Culture)!;

        /// <summary>
        /// Looks up a string like "Starting up...".
        /// </summary>
        public static string Notification_StartupBeginning => ResourceManager.GetString(nameof(Notification_StartupBeginning), Culture)!;

        /// <summary>
        /// Looks up a string like "Ready.".
        /// </summary>
        public static string Notification_StartupComplete => ResourceManager.GetString(nameof(Notification_StartupComplete), Culture)!;

        /// <summary>
        /// Looks up a string like "Start-up failed.".
        /// </summary>
        public static string Notification_StartupFailed => ResourceManager.GetString(nameof(Notification_StartupFailed), Culture)!;

        /// <summary>
        /// Looks up a string like "Loading settings...".
        /// </summary>
        public static string Notification_LoadingSettings => ResourceManager.GetString(nameof(Notification_LoadingSettings), Culture)!;

        /// <summary>
        /// Looks up a string like "Checking license...".
        /// </summary>
        public static string Notification_CheckingLicense => ResourceManager.GetString(nameof(Notification_CheckingLicense), Culture)!;

        /// <summary>
        /// Looks up a string like "License check failed.".
        /// </summary>
        public static string Notification_LicenseCheckFailed => ResourceManager.GetString(nameof(Notification_LicenseCheckFailed), Culture)!;

        /// <summary>
        /// Looks up a string like "Diagnostics.ocws".
        /// </summary>
        public static string Workspace_Filename_Diagnostics => ResourceManager.GetString(nameof(Workspace_Filename_Diagnostics), Culture)!;

        /// <summary>
        /// Looks up a string like "Load Workspace".
        /// </summary>
        public static string Workspace_LoadWorkspace => ResourceManager.GetString(nameof(Workspace_LoadWorkspace), Culture)!;

        /// <summary>
        /// Looks up a string like "The workspace file '{0}' could not be found.".
        /// </summary>
        public static string Workspace_LoadWorkspace_ErrorNotFound => ResourceManager.GetString(nameof(Workspace_LoadWorkspace_ErrorNotFound), Culture)!;

        /// <summary>
        /// Looks up a string like "The workspace could not be loaded.".
        /// </summary>
        public static string Workspace_LoadWorkspace_ErrorUnknown => ResourceManager.GetString(nameof(Workspace_LoadWorkspace_ErrorUnknown), Culture)!;

        /// <summary>
        /// Looks up a string like "OblaRo Workspace".
        /// </summary>
        public static string Workspace_OblaRoWorkspace => ResourceManager.GetString(nameof(Workspace_OblaRoWorkspace), Culture)!;

        /// <summary>
        /// Looks up a string like "Save Workspace".
        /// </summary>
        public static string Workspace_SaveWorkspace => ResourceManager.GetString(nameof(Workspace_SaveWorkspace), Culture)!;

        /// <summary>
        /// Looks up a string like "Show Diagnostics".
        /// </summary>
        public static string Workspace_ShowDiagnostics => ResourceManager.GetString(nameof(Workspace_ShowDiagnostics), Culture)!;

        /// <summary>
        /// Looks up a string like "Show Workspace".
        /// </summary>
        public static string Workspace_ShowWorkspace => ResourceManager.GetString(nameof(Workspace_ShowWorkspace), Culture)!;

        /// <summary>
        /// Looks up a string like "The case properties are not valid: the case database does not hold exactly one properties record.".
        /// </summary>
        public static string Case_OpenCase_ErrorCasePropertiesNotValid => ResourceManager.GetString(nameof(Case_OpenCase_ErrorCasePropertiesNotValid), Culture)!;

        /// <summary>
        /// Looks up a string like "Our Designations".
        /// </summary>
        public static string Highlighter_OurDesignations => ResourceManager.GetString(nameof(Highlighter_OurDesignations), Culture)!;

        /// <summary>
        /// Looks up a string like "Their Designations".
        /// </summary>
        public static string Highlighter_TheirDesignations => ResourceManager.GetString(nameof(Highlighter_TheirDesignations), Culture)!;

        /// <summary>
        /// Looks up a string like "Our Counters".
        /// </summary>
        public static string Highlighter_OurCounters => ResourceManager.GetString(nameof(Highlighter_OurCounters), Culture)!;

        /// <summary>
        /// Looks up a string like "Their Counters".
        /// </summary>
        public static string Highlighter_TheirCounters => ResourceManager.GetString(nameof(Highlighter_TheirCounters), Culture)!;

        /// <summary>
        /// Looks up a string like "Our Counter-Counters".
        /// </summary>
        public static string Highlighter_OurCounterCounters => ResourceManager.GetString(nameof(Highlighter_OurCounterCounters), Culture)!;

        /// <summary>
        /// Looks up a string like "Their Counter-Counters".
        /// </summary>
        public static string Highlighter_TheirCounterCounters => ResourceManager.GetString(nameof(Highlighter_TheirCounterCounters), Culture)!;

        /// <summary>
        /// Looks up a string like "Our Conditionals".
        /// </summary>
        public static string Highlighter_OurConditionals => ResourceManager.GetString(nameof(Highlighter_OurConditionals), Culture)!;

        /// <summary>
        /// Looks up a string like "Their Conditionals".
        /// </summary>
        public static string Highlighter_TheirConditionals => ResourceManager.GetString(nameof(Highlighter_TheirConditionals), Culture)!;

        /// <summary>
        /// Looks up a string like "Add Media".
        /// </summary>
        public static string Workspace_AddMedia => ResourceManager.GetString(nameof(Workspace_AddMedia), Culture)!;

        /// <summary>
        /// Looks up a string like "Annotate &amp; Present".
        /// </summary>
        public static string Workspace_AnnotatePresent => ResourceManager.GetString(nameof(Workspace_AnnotatePresent), Culture)!;

        /// <summary>
        /// Looks up a string like "Build Notebooks".
        /// </summary>
        public static string Workspace_BuildNotebooks => ResourceManager.GetString(nameof(Workspace_BuildNotebooks), Culture)!;

        /// <summary>
        /// Looks up a string like "Create &amp; Edit Designations".
        /// </summary>
        public static string Workspace_CreateEditDesignations => ResourceManager.GetString(nameof(Workspace_CreateEditDesignations), Culture)!;

        /// <summary>
        /// Looks up a string like "Link Documents to Video".
        /// </summary>
        public static string Workspace_LinkDocsToVideo => ResourceManager.GetString(nameof(Workspace_LinkDocsToVideo), Culture)!;

        /// <summary>
        /// Looks up a string like "Present Designations".
        /// </summary>
        public static string Workspace_PresentDesignations => ResourceManager.GetString(nameof(Workspace_PresentDesignations), Culture)!;

        /// <summary>
        /// Looks up a string like "AddMedia.ocws".
        /// </summary>
        public static string Workspace_Filename_AddMedia => ResourceManager.GetString(nameof(Workspace_Filename_AddMedia), Culture)!;

        /// <summary>
        /// Looks up a string like "BuildNotebooks.ocws".
        /// </summary>
        public static string Workspace_Filename_BuildNotebooks => ResourceManager.GetString(nameof(Workspace_Filename_BuildNotebooks), Culture)!;

        /// <summary>
        /// Looks up a string like "CreateEditDesignations.ocws".
        /// </summary>
        public static string Workspace_Filename_CreateEditDesignations => ResourceManager.GetString(nameof(Workspace_Filename_CreateEditDesignations), Culture)!;

        /// <summary>
        /// Looks up a string like "LinkDocsToVideo.ocws".
        /// </summary>
        public static string Workspace_Filename_LinkDocsToVideo => ResourceManager.GetString(nameof(Workspace_Filename_LinkDocsToVideo), Culture)!;

        /// <summary>
        /// Looks up a string like "PresentDesignations.ocws".
        /// </summary>
        public static string Workspace_Filename_PresentDesignations => ResourceManager.GetString(nameof(Workspace_Filename_PresentDesignations), Culture)!;

        /// <summary>
        /// Looks up a string like "The purchase could not be completed, and the license ({0}...".
        /// </summary>
        public static string Licensing_PlanFailedException => ResourceManager.GetString(nameof(Licensing_PlanFailedException), Culture)!;

        /// <summary>
        /// Looks up a string like "OblaRo Technology" (the common name of the app's signing certificate).
        /// </summary>
        public static string App_CN => ResourceManager.GetString(nameof(App_CN), Culture)!;
    }
}
