/*
 * Names the features that a product edition can switch on, including online help and contact,
 * updates, timelines, autosync and several licensing providers.
 */
namespace OblaRo;

public enum SkuFeature
{
    Autosync,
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
    Timelines,
    Updates_Online,
}
