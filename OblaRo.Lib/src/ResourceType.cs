namespace OblaRo {
	/// <summary>
	/// Combine values with bitwise OR. Default is 1|2|4 = 7, so
	/// InstantiatedNoFixedConstructorSignature (8) is not part of Default.
	/// </summary>
	[System.Flags]
	public enum ImplicitUseKindFlags {
        /// <summary>
        /// Only entity marked with attribute considered used.
        /// </summary>
        Access = 1,

        /// <summary>
        /// Indicates implicit assignment to a member.
        /// </summary>
        Assign = 2,

        /// <summary>
        /// Indicates implicit instantiation of a type with fixed constructor signature.
        /// That means any unused constructor parameters won't be reported as such.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 4,

        /// <summary>
        /// Indicates implicit instantiation of a type.
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 8,

        /// <summary>
        /// Default behavior of [UsedImplicitly].
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
    }

    /// <summary>
    /// Default equals Itself (1). WithMembers is 1|2 = 3, so it sets both the type bit and the
    /// members bit.
    /// </summary>
    [System.Flags]
    public enum ImplicitUseTargetFlags {
        /// <summary>
        /// Default value. Indicates that usage is applied to the type as a whole.
        /// </summary>
        Default = Itself,

        /// <summary>
        /// Default refers to this member, so changing its value also changes Default.
        /// </summary>
        Itself = 1,

        /// <summary>
        /// Indicates that usage is applied to the type members.
        /// </summary>
        Members = 2,

        /// <summary>
        /// Indicates that usage is applied to the type and its members.
        /// </summary>
        WithMembers = Itself | Members
    }

}
