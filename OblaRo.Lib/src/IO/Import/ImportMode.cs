namespace OblaRo.IO.Import
{
    /// <summary>
    /// Indicates the update behavior on imports.
    /// </summary>
    public enum ImportMode
    {
        /// <summary>
        /// Indicates to always import as a new record, even if there are matching ID fields.
        /// </summary>
        CreateNew,

        /// <summary>
        /// Indicates to update the record if a record with a matching ID is detected.
        /// </summary>
        UpdateIfExisting,

        /// <summary>
        /// Indicates to update the record if a record with a matching ID is detected and move the existing record to the <see cref="RecycleBinRepository"/>.
        /// </summary>
        UpdateWithBackup
    }
}
