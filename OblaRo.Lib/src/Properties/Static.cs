/*
 * Build date constants, kept as separate year, month and day integers.
 */
namespace OblaRo.Properties {
	/// <summary>Defines application constants</summary>
	public static class Static {
		public const int BuildYear = 2023;
		public const int BuildMonth = 4;
		public const int BuildDay = 6;
	}
}
