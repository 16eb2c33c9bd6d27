namespace OblaRo.Windows.Licensing.SoftwareKey
{
	/// <summary>
	/// OblaRo license types.
    /// </summary>
	enum LicenseTypes
	{
		/// <summary>
		/// License types up to 100 reserved for future use.
        /// </summary>
		Unlicensed = 0,
		FullNonExpiring = 1,

		/// <summary>
		/// The explicit values leave 2 through 9 unassigned between these two groups.
		/// </summary>
		TimeLimited = 10,
		Subscription = 11,
    }
}
