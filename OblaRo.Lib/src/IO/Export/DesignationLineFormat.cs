namespace OblaRo.IO.Export
{
    /// <summary>
    /// Represents the format to use when exporting designation scripts.
    /// </summary>
    public enum DesignationLineFormat
    {
        /// <summary>
        /// Line layout used when writing designation scripts.
        /// </summary>
        Standard,
        Friendly,

        /// <summary>
        /// Similar to friendly but timestamps appear at the end of lines in designation scripts.
        /// </summary>
        FriendlyWithText,
        TabDelimited
    }
}
