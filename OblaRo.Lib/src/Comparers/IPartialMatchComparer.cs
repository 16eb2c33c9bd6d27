using System.Collections.Generic;

namespace OblaRo.Comparers;

/// <summary>
/// Provides partial comparison of two objects by a set of criteria.</para>
/// </summary>

/// <typeparam name="T">
/// The type of record being compared.</para>
/// </typeparam>

public interface IPartialMatchComparer<in T> : IComparer<T>
{
    /// <summary>
    /// Gets a value indicating how the objects should be matched by text when comparing.</para>
    /// </summary>

    PartialMatchCriteria PartialMatchCriteria { get; }
}
