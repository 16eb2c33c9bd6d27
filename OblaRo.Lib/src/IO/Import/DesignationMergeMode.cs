namespace OblaRo.IO.Import
{
    /// <summary>
    /// Whether adjoining designations are combined on import.
    /// </summary>
    public enum DesignationMergeMode
    {
        None,

        /// <summary>
        /// Merge designation scripts that are adjoining.
        /// </summary>
        AdjoiningLines,

        /// <summary>
        /// Merges designation scripts that fall on adjoining pages.
        /// </summary>
        AdjoiningPages
    }
}
