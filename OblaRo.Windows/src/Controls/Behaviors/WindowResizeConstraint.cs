namespace OblaRo.Windows.Controls.Behaviors
{
	/// <summary>
	/// Specifies constraints for the direction a user can resize a window or dialog.
	/// </summary>
	public enum WindowResizeConstraint
	{
		/// <summary>Window can resize without constraint.</summary>
		None,

		/// <summary>Window can only resize vertically.</summary>
		VerticalOnly,

		/// <summary>Window can only resize horizontally.</summary>
		HorizontalOnly
	}
}
