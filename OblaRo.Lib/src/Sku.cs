using System;

namespace OblaRo;

/// <summary>
/// Represents a stock keeping unit (SKU) with a name and a numeric code.
/// </summary>
/// <remarks>Use this struct to encapsulate information about products or items that are identified by both a
/// descriptive name and a numeric code. Both fields are required to construct a valid instance. This type is immutable;
/// after creation, the name and code cannot be changed.</remarks>
/// <param name="name">The descriptive name of the SKU.</param>
/// <param name="code">The numeric code representing the SKU.</param>
public readonly struct Sku(string name, int code)
{
	/// <summary>
	/// Gets an empty SKU.
	/// </summary>
	public static Sku Empty { get; }

	/// <summary>
	/// Gets the descriptive name of the SKU.
	/// </summary>
	public string Name { get; } = name;

	/// <summary>
	/// Gets the numeric code of the SKU.
	/// </summary>
	public int Code { get; } = code;

	/// <summary>
	/// Gets a value indicating whether the SKU-related data is empty (not valid).
	/// </summary>
	public bool IsEmpty => string.IsNullOrWhiteSpace(Name) || Code == 0;

	/// <summary>
	/// Returns a string that represents the current object in the format "Name (Code)".
	/// </summary>
	/// <returns>A string containing the value of the Name property followed by the Code property, separated by a space and
	/// enclosed in parentheses.</returns>
	public override string ToString()
	{
		// A default instance has a null Name, and the interpolation renders it as empty text, e.g.
		// " (0)".
		return $"{Name} ({Code})";
	}

	/// <summary>
	/// Determines whether the current SKU is equivalent to another SKU by comparing their names and codes.
	/// </summary>
	/// <remarks>Two SKU instances are considered equivalent if they are both empty or if their codes are equal and
	/// their names are equal when compared without regard to case. Use this method to compare SKUs for business logic, such as inventory
	/// matching or deduplication.</remarks>
	/// <param name="other">The SKU to compare with the current SKU.</param>
	/// <returns>true if both SKUs are empty or if their names and codes are equal; otherwise, false.</returns>
	public bool IsEquivalent(Sku other)
	{
		// All empty SKUs are equivalent however they became empty; e.g. ("A", 0) and (" ", 5)
		// match.
		if (IsEmpty && other.IsEmpty)
		{
			return true;
		}

		// An empty SKU never matches a valid one.
		if (IsEmpty || other.IsEmpty)
		{
			return false;
		}

		// Codes must be equal and names equal ignoring case, e.g. ("abc", 7) matches ("ABC", 7).
		return Code == other.Code && IsNameMatch(other.Name);
	}

	/// <summary>
	/// Determines whether the specified name matches the current object's name, ignoring case.
	/// </summary>
	/// <param name="skuName">The name to compare with the object's name. Can be null.</param>
	/// <returns>true if the names are equal, ignoring case; otherwise, false.</returns>
	public bool IsNameMatch(string? skuName)
	{
		// A null name never matches, not even another null.
		if (skuName == null || Name == null)
		{
			return false;
		}

		// Ordinal comparison makes the match independent of the current culture.
		return string.Equals(Name, skuName, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// The final macOS edition (the edition <c>SkuInfo</c> names).
	/// </summary>
	public static Sku MacOS_Final { get; } = new("MacOS_Final", 3);
}
