/*
 * File names of the schema database, the case database and the local settings XML file.
 */
namespace OblaRo.Reporting {
    public static class EOCDBFilenames {
        public const string OBLARO_DB_SCHEMA_FILENAME = "_oc_schema.mdb";
        public const string OBLARO_DB_CASE_FILENAME = "oc_dbase.mdb";
        public const string OBLARO_DB_LOCAL_SETTINGS_FILENAME = "oblaro_local.xml";
    }
}
