namespace OblaRo.Licensing.SoftwareKey
{
    /// <summary>
    /// Values are spaced apart; stored numbers must stay fixed if new types are added.
    /// </summary>
    internal enum LicenseTypes
    {
        Unlicensed = 0,

        /// <summary>
        /// Gaps between values leave room for related types without renumbering.
        /// </summary>
        FullNonExpiring = 1,

        /// <summary>
        /// Time-limited license.
        /// </summary>
        TimeLimited = 10,

        /// <summary>
        /// Subscription based license.
        /// </summary>
        Subscription = 11
    }
}
