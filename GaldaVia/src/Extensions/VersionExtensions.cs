using System;

namespace OblaRo.Extensions;

public static class VersionExtensions
{
	/// <summary>
	/// Versions are equivalent when major, minor and build agree (a missing build counts as 0);
	/// the revision is not compared, so "1.2.3" and "1.2.3.0" are equivalent.
	/// </summary>
	public static bool IsEquivalent(this Version version, Version other)
		=> version.Major == other.Major && version.Minor == other.Minor && Math.Max(version.Build, 0) == Math.Max(other.Build, 0);
}
