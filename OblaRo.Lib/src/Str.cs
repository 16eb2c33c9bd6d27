using System;

namespace OblaRo;

/// <summary>
/// Provides commonly used string constants, including the platform-specific newline character and double newline
/// sequence.
/// </summary>
/// <remarks>Use the provided constants to ensure consistent line separation across platforms when formatting
/// strings or generating output. The values are static and immutable, making them suitable for scenarios where
/// efficiency and cross-platform compatibility are important.</remarks>
public static class Str
{
	/// <summary>
	/// The platform-specific newline sequence.
	/// </summary>
	public static readonly string Nl = Environment.NewLine;
	/// <summary>
	/// Two platform-specific newline sequences.
	/// </summary>
	public static readonly string Nl2 = Nl + Nl;
}
