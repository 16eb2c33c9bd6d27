/*
 * Declares Feature values with NewGraphics set to 0, and each later member counts up by one, so
 * ActiveCase is 21. Inserting a member mid-list shifts every value after it.
 */
namespace OblaRo;

public enum Feature
{
    NewGraphics = 0,

    Contact_Online,

    HelpLinks_OnlineDynamic,
    HelpLinks_OnlineStatic,

    Licensing_Provider_OfflineEmergency,
    Licensing_Provider_Oc30NameKey,
    Licensing_Provider_Oc30EmailKey,
    Licensing_Provider_Oc30NameOrEmailKey,
    Licensing_Provider_OcLic,
    Licensing_Provider_SoloOffline,
    Licensing_Provider_SoloOnline,
    Licensing_ShowLicensee,

    Monkey,

    Timelines,

    Transcripts_Autosave,

    Transcripts_Autosync,
    Transcripts_Autosync_FreeCredits,
    Transcripts_Autosync_PurchaseCredits,
    Transcripts_Autosync_QCTool,
    Transcripts_Autosync_AdvancedSettings,

    Updates_Online,

    ActiveCase
}
