namespace OblaRo.IO.Export
{
    /// <summary>
    /// Indicates the type of resource contained within an OblaRo Package file.
    /// </summary>
    public enum PackageResource
    {
        /// <summary>
        /// The manifest of resources.
        /// </summary>
        ManifestFile,

        /// <summary>
        /// Any custom settings to use when loading the record.
        /// </summary>
        SettingsFile,

        /// <summary>
        /// The <see cref="NotebookRecord"/> file paths.
        /// </summary>
        NotebooksFolder,

        /// <summary>
        /// The <see cref="TreatmentRecord"/> file paths.
        /// </summary>
        TreatmentsFolder,

        /// <summary>
        /// A media file for a <see cref="NotebookRecord"/>.
        /// </summary>
        DocumentsFolder
    }
}
