using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;

using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Properties;
using OblaRo.Services;
using OblaRo.Spatial;

namespace OblaRo;

/// <summary>
/// Provides predefined assertions and exception generators for application-level, function-level, and
/// object-level validation.
/// </summary>
public static class Guard
{
    /// <summary>
    /// Assertion that the specified <paramref name="expression"/> is <c>true</c>.
    /// </summary>
    [AssertionMethod]
    public static void IsTrue([AssertionCondition(AssertionConditionType.IS_TRUE)] bool expression,
        [CallerArgumentExpression(nameof(expression))] string expressionString = "", string? message = null, LogLevel priorityIfFail = LogLevel.Error,
        [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null,
        [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(expression, $"\"{expressionString}\" is true", message, priorityIfFail, memberName,
            sourceFilePath, sourceLineNumber);

    /// <summary>
    /// Assertion that the specified <paramref name="expression"/> is <c>false</c>.
    /// </summary>
    [AssertionMethod]
    public static void IsFalse([AssertionCondition(AssertionConditionType.IS_FALSE)] bool expression,
        [CallerArgumentExpression(nameof(expression))] string expressionString = "", string? message = null, LogLevel priorityIfFail = LogLevel.Error,
        [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null,
        [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(!expression, $"\"{expressionString}\" is false", message, priorityIfFail, memberName,
            sourceFilePath, sourceLineNumber);

    /// <summary>
    /// Assertion that the specified item (<paramref name="obj"/>) is of the type <c><typeparamref name="T"/></c>.
    /// </summary>
    [AssertionMethod]
    public static void IsOfType<T>(object obj, [CallerArgumentExpression(nameof(obj))] string objName = "", string? message = null,
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(obj is T, $"{objName} is {typeof(T).Name}", message, priorityIfFail, memberName,
            sourceFilePath, sourceLineNumber);

    /// <summary>
    /// Assertion that the specified references are the identical object references.
    /// </summary>
    [AssertionMethod]
    public static void ReferencesAreEqual(object x, object y, [CallerArgumentExpression(nameof(x))] string xName = "", [CallerArgumentExpression(nameof(y))] string yName = "", string? message = null,
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(x == y, $"{nameof(ReferenceEquals)}({xName}, {yName})", message, priorityIfFail, memberName,
            sourceFilePath, sourceLineNumber);

    /// <summary>
    /// Assertion that the specified references are not identical object references.
    /// </summary>
    [AssertionMethod]
    public static void ReferencesAreNotEqual(object x, object y, [CallerArgumentExpression(nameof(x))] string xName = "", [CallerArgumentExpression(nameof(y))] string yName = "", string? message = null,
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(x != y, $"!{nameof(ReferenceEquals)}({xName}, {yName})", message, priorityIfFail, memberName,
            sourceFilePath, sourceLineNumber);

    /// <summary>
    /// Assertion that the specified <see cref="IEquivalence"/> objects are equivalent.
    /// </summary>
    [AssertionMethod]
    public static void AreEquivalent(IEquivalence left, IEquivalence right, string? message = null,
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(left?.IsEquivalent(right) == true, $"{left} is equivalent to {right}", message, priorityIfFail,
            memberName, sourceFilePath, sourceLineNumber);

    /// <summary>
    /// Assertion that the specified <see cref="float"/> values are equivalent, using the specified tolerance.
    /// </summary>
    [AssertionMethod]
    public static void AreEquivalent(float left, float right, Tolerance tolerance, string? message = null,
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(left.IsEquivalent(right, tolerance), $"{left} is equivalent to {right}, with tolerance ({tolerance})",
            message, priorityIfFail, memberName, sourceFilePath, sourceLineNumber);

    /// <summary>
    /// Assertion that the specified values of generic type <c><typeparamref name="T"/></c> are equivalent, using
    /// either the specified tolerance (else <see cref="Tolerance.DefaultOffset"/>) if <paramref name="tolerance"/> is
    /// <see langword="null"/>.
    /// </summary>
    [AssertionMethod]
    public static void AreEquivalent<T>(T left, T right, Tolerance? tolerance = null, string? message = null,
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
        where T : IEquivalence
    {
        // A null tolerance falls back to Tolerance.DefaultOffset, and the failure message reports
        // the tolerance that was actually used rather than the argument.
        var tol = tolerance ?? Tolerance.DefaultOffset;
        var comparer = new EquivalenceComparer<T>(tol);

        CheckCondition(comparer.Equals(left, right), $"{left} is equivalent to {right}, with tolerance ({tol})",
            message, priorityIfFail, memberName, sourceFilePath, sourceLineNumber);
    }

    /// <summary>
    /// Assertion that the specified values of generic type <c><typeparamref name="T"/></c> are equivalent.
    /// </summary>
    /// <remarks>
    /// If the generic type is not implicitly convertible to <see cref="IEquivalence"/>, the values will be compared
    /// with <see cref="EqualityComparer{T}"/>.<see cref="EqualityComparer{T}.Default"/>.
    /// </remarks>
    [AssertionMethod]
    public static void AreEquivalent<T>(T left, T right, string? message = null,
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
    {
        // The comparer is chosen from the runtime values, not from T. The default equality
        // comparer is used unless both values implement IEquivalence.
        IEqualityComparer<T> comparer = EqualityComparer<T>.Default;

        // A null value fails the pattern test, so any null on either side keeps the default
        // comparer. Two nulls therefore compare equal and the assertion passes.
        if (left is IEquivalence && right is IEquivalence)
        {
            comparer = EquivalenceComparer<T>.Default;
        }

        CheckCondition(comparer.Equals(left, right), $"{left} is equivalent to {right}", message, priorityIfFail,
            memberName, sourceFilePath, sourceLineNumber);
    }

    /// <summary>
    /// Assertion that the specified string value is equal to the specified expected value.
    /// </summary>
    [AssertionMethod]
    public static void AreEqual(string? source, string? expectedValue, string sourceName,
        IEqualityComparer<string>? comparer = null, string? message = null, LogLevel priorityIfFail = LogLevel.Error,
        [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null,
        [CallerLineNumber] int sourceLineNumber = 0)
    {
        // A null comparer means the default string equality, which is case-sensitive. The
        // comparer's type name goes into the failure message so the rule that was used can be
        // seen.
        if (comparer == null) comparer = EqualityComparer<string>.Default;

        CheckCondition(comparer.Equals(source, expectedValue),
            $"{sourceName} equals {expectedValue} (its {source}), using {comparer.GetType().Name}",
            message, priorityIfFail, memberName, sourceFilePath, sourceLineNumber);
    }

    /// <summary>
    /// Assertion that the specified value of generic type <typeparamref name="T"/> is equal to the specified value.
    /// </summary>
    [AssertionMethod]
    public static void AreEqual<T>(T source, T value, [CallerArgumentExpression(nameof(source))] string sourceName = "", IEqualityComparer<T>? comparer = null,
        string? message = null, LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
        where T : struct
    {
        // A null comparer falls back to the default equality for T. Its type name is written into
        // the message.
        if (comparer == null) comparer = EqualityComparer<T>.Default;

        CheckCondition(comparer.Equals(source, value),
            $"{GetValueName(value)} equals {sourceName} ({GetValueName(source)}), using {comparer.GetType().Name}",
            message, priorityIfFail, memberName, sourceFilePath, sourceLineNumber);
    }

    /// <summary>
    /// Assertion that the specified value of generic type <typeparamref name="T"/> is not equal to the specified value.
    /// </summary>
    [AssertionMethod]
    public static void AreNotEqual<T>(T source, T value, [CallerArgumentExpression(nameof(source))] string sourceName = "", IEqualityComparer<T>? comparer = null,
        string? message = null, LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
        where T : struct
    {
        // Same fallback as AreEqual. The condition is the negation of the comparer's result.
        if (comparer == null) comparer = EqualityComparer<T>.Default;

        CheckCondition(!comparer.Equals(source, value),
            $"{GetValueName(value)} does not equal {sourceName} ({GetValueName(source)}), using {comparer.GetType().Name}",
            message, priorityIfFail, memberName, sourceFilePath, sourceLineNumber);
    }

    /// <summary>
    /// Assertion that the specified string value is not equal to the specified value.
    /// </summary>
    [AssertionMethod]
    public static void AreNotEqual(string? source, string value, string sourceName,
        IEqualityComparer<string>? comparer = null, string? message = null, LogLevel priorityIfFail = LogLevel.Error,
        [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null,
        [CallerLineNumber] int sourceLineNumber = 0)
    {
        // A null comparer means the default string equality. A null source is compared as-is and
        // appears as empty quotes in the message.
        if (comparer == null) comparer = EqualityComparer<string>.Default;

        CheckCondition(!comparer.Equals(source, value),
            $"\"{value}\" does not equal {sourceName} (\"{source}\"), using {comparer.GetType().Name}",
            message, priorityIfFail, memberName, sourceFilePath, sourceLineNumber);
    }

    /// <summary>
    /// Assertion that the specified value of generic type <typeparamref name="T"/> equals any one of the specified
    /// values.
    /// </summary>
    [AssertionMethod]
    public static void EqualsAny<T>(T source, string sourceName, IReadOnlyCollection<T> values,
        IEqualityComparer<T>? comparer = null, string? message = null, LogLevel priorityIfFail = LogLevel.Error,
        [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null,
        [CallerLineNumber] int sourceLineNumber = 0)
        where T : struct
    {
        // The value names are built before the check and even when it passes, so every call
        // enumerates the whole collection. An empty collection gives "{}" and the assertion always
        // fails.
        var valueNames = string.Join(", ", values.Select(GetValueName));

        // A null comparer falls back to the default equality for T.
        if (comparer == null) comparer = EqualityComparer<T>.Default;

        CheckCondition(values.Contains(source, comparer),
            $"{{{valueNames}}} contains {GetValueName(source)} ({sourceName}), using {comparer.GetType().Name}",
            message, priorityIfFail, memberName, sourceFilePath, sourceLineNumber);
    }

    /// <summary>
    /// Assertion that the specified value of generic type <typeparamref name="T"/> is not equal to any of the
    /// specified values.
    /// </summary>
    [AssertionMethod]
    public static void DoesNotEqualAny<T>(T source, string sourceName, IReadOnlyCollection<T> values,
        IEqualityComparer<T>? comparer = null, string? message = null, LogLevel priorityIfFail = LogLevel.Error,
        [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null,
        [CallerLineNumber] int sourceLineNumber = 0)
        where T : struct
    {
        // The names are built on every call, including passing ones. With an empty collection the
        // assertion always passes.
        var valueNames = string.Join(", ", values.Select(GetValueName));

        // A null comparer falls back to the default equality for T.
        if (comparer == null) comparer = EqualityComparer<T>.Default;

        CheckCondition(!values.Contains(source, comparer),
            $"{{{valueNames}}} does not contain {GetValueName(source)} ({sourceName}), using {comparer.GetType().Name}",
            message, priorityIfFail, memberName, sourceFilePath, sourceLineNumber);
    }

    /// <summary>
    /// Assertion that the specified <see cref="Nullable{T}"/> value of generic type <typeparamref name="T"/> is not
    /// <see langword="null"/>.
    /// </summary>
    [AssertionMethod]
    public static void HasValue<T>(T? value, string valueName, LogLevel priorityIfFail = LogLevel.Error,
        [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null,
        [CallerLineNumber] int sourceLineNumber = 0)
        where T : struct =>
        CheckCondition(value.HasValue, valueName + ".HasValue", null, priorityIfFail, memberName, sourceFilePath,
            sourceLineNumber);

    /// <summary>
    /// Assertion that the specified object (<paramref name="obj"/>) is <see langword="null"/>.
    /// </summary>
    [AssertionMethod]
    public static void IsNull(object? obj, [CallerArgumentExpression(nameof(obj))] string objectName = "", LogLevel priorityIfFail = LogLevel.Error,
        [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null,
        [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(obj == null, objectName + " == null", null, priorityIfFail, memberName, sourceFilePath,
            sourceLineNumber);

    /// <summary>
    /// Assertion that the specified object (<paramref name="obj"/>) is not <see langword="null"/>.
    /// </summary>
    [AssertionMethod]
    public static void IsNotNull([AssertionCondition(AssertionConditionType.IS_NOT_NULL)] object? obj, [CallerArgumentExpression(nameof(obj))] string objectName = "",
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(obj != null, objectName + " != null", null, priorityIfFail, memberName, sourceFilePath,
            sourceLineNumber);

    /// <summary>
    /// Assertion that the count of <paramref name="collection"/> is greater than or equal to <paramref name="min"/>,
    /// and less than or equal to <paramref name="max"/>, inclusive.
    /// </summary>
    [AssertionMethod]
    public static void IsCountBetween<T>(int min, int max, IReadOnlyArray<T> collection, [CallerArgumentExpression(nameof(collection))] string collectionName = "",
        string? message = null, LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(collection.Count.IsBetween(min, max),
            $"'{collectionName}' count ({collection.Count}) is between {min} and {max}, inclusive", message,
            priorityIfFail, memberName, sourceFilePath, sourceLineNumber);

    /// <summary>
    /// Assertion that the count of <paramref name="array"/> is greater than or equal to <paramref name="min"/>,
    /// and less than or equal to <paramref name="max"/>, inclusive.
    /// </summary>
    [AssertionMethod]
    public static void IsCountBetween<T>(int min, int max, T[] array, [CallerArgumentExpression(nameof(array))] string arrayName = "", string? message = null,
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(array.Length.IsBetween(min, max),
            $"'{arrayName}' count ({array.Length}) is between {min} and {max}, inclusive", message, priorityIfFail,
            memberName, sourceFilePath, sourceLineNumber);

    /// <summary>
    /// Assertion that the count of <paramref name="collection"/> is greater than or equal to <paramref name="min"/>,
    /// and less than or equal to <paramref name="max"/>, inclusive.
    /// </summary>
    [AssertionMethod]
    public static void IsCountBetween<T>(int min, int max, IReadOnlyList<T> collection, [CallerArgumentExpression(nameof(collection))] string collectionName = "",
        string? message = null, LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(collection.Count.IsBetween(min, max),
            $"'{collectionName}' count ({collection.Count}) is between {min} and {max}, inclusive", message,
            priorityIfFail, memberName, sourceFilePath, sourceLineNumber);

    /// <summary>
    /// Assertion that the count of <paramref name="collection"/> is greater than or equal to <paramref name="min"/>,
    /// and less than or equal to <paramref name="max"/>, inclusive.
    /// </summary>
    [AssertionMethod]
    public static void IsCountBetween<T>(int min, int max, List<T> list, [CallerArgumentExpression(nameof(list))] string listName = "",
        string? message = null, LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0) =>
        IsCountBetween(min, max, (IReadOnlyList<T>)list, listName, message, priorityIfFail, memberName, sourceFilePath,
            sourceLineNumber);

    /// <summary>
    /// Assertion that the count of <paramref name="collection"/> is greater than or equal to <paramref name="min"/>,
    /// and less than or equal to <paramref name="max"/>, inclusive.
    /// </summary>
    [AssertionMethod]
    public static void IsCountBetween(int min, int max, ICollection collection, [CallerArgumentExpression(nameof(collection))] string collectionName = "",
        string? message = null, LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(collection.Count.IsBetween(min, max),
            $"'{collectionName}' count ({collection.Count}) is between {min} and {max}, inclusive", message,
            priorityIfFail, memberName, sourceFilePath, sourceLineNumber);

    /// <summary>
    /// Assertion that the specified collection (<paramref name="collection"/>) does not contain any values that are
    /// <see langword="null"/>.
    /// </summary>
    [AssertionMethod]
    public static void DoesNotContainNull<T>(IEnumerable<T> collection, [CallerArgumentExpression(nameof(collection))] string collectionName = "", string? message = null,
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0) where T : class =>
        CheckCondition(!collection.Contains(null), $"'{collectionName}' does not contain any null values", message,
            priorityIfFail, memberName, sourceFilePath, sourceLineNumber);

    /// <summary>
    /// Assertion that the specified collection (<paramref name="collection"/>) is not <see langword="null"/> or empty.
    /// </summary>
    public static void IsNotNullOrEmpty<T>(ICollection<T> collection, string collectionName, string? message = null,
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(collection is { Count: > 0 }, $"'{collectionName}' is not null or empty", message,
            priorityIfFail, memberName, sourceFilePath, sourceLineNumber);

    /// <summary>
    /// Assertion that the length of the specified string value (<paramref name="str"/>) is greater than or equal to
    /// <paramref name="min"/>, and less than or equal to <paramref name="max"/>, inclusive.
    /// </summary>
    [AssertionMethod]
    public static void IsLengthBetween(int min, int max, string str, string strName, string? message = null,
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(str.Length.IsBetween(min, max), $"'{strName}' length is between {min} and {max}, inclusive",
            message, priorityIfFail, memberName, sourceFilePath, sourceLineNumber);

    /// <summary>
    /// Assertion that the specified string value (<paramref name="str"/>) is not <see langword="null"/> and contains
    /// at least one character by evaluating it with <see cref="string.IsNullOrWhiteSpace"/>.
    /// </summary>
    public static void IsNotNullOrWhiteSpace([AssertionCondition(AssertionConditionType.IS_NOT_NULL)] string? str,
        string strName, string? message = null, LogLevel priorityIfFail = LogLevel.Error,
        [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null,
        [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(!string.IsNullOrWhiteSpace(str), $"'{strName}' is not null or whitespace", message, priorityIfFail,
            memberName, sourceFilePath, sourceLineNumber);

    /// <summary>
    /// Assertion that the specified item (<paramref name="item"/>) is not <see langword="null"/> or empty.
    /// </summary>
    public static void IsNotNullOrEmpty(ICanBeEmpty? item, [CallerArgumentExpression(nameof(item))] string itemName = "", string? message = null,
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(item is { IsEmpty: false }, itemName + " is not null or empty", message, priorityIfFail,
            memberName, sourceFilePath, sourceLineNumber);

    /// <summary>
    /// Assertion that the specified value (<paramref name="value"/>) is non-negative (<c><paramref name="value"/> ≥
    /// </c> zero).
    /// </summary>
    [AssertionMethod]
    public static void IsNonNegative(int value, [CallerArgumentExpression(nameof(value))] string valueName = "", string? message = null,
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(value >= 0, valueName + " is non-negative", message, priorityIfFail, memberName, sourceFilePath,
            sourceLineNumber);

    /// <summary>
    /// Assertion that the specified value (<paramref name="value"/>) is not zero (<c><paramref name="value"/> ≠
    /// </c> 0).
    /// </summary>
    [AssertionMethod]
    public static void IsNonZero(int value, string valueName, string? message = null,
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(value != 0, valueName + " is non-zero", message, priorityIfFail, memberName, sourceFilePath,
            sourceLineNumber);

    /// <summary>
    /// Assertion that the specified value (<paramref name="value"/>) is non-negative (<c><paramref name="value"/> ≥
    /// </c> zero).
    /// </summary>
    [AssertionMethod]
    public static void IsNonNegative(float value, [CallerArgumentExpression(nameof(value))] string valueName = "", string? message = null,
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(value >= 0f, valueName + " is non-negative", message, priorityIfFail, memberName, sourceFilePath,
            sourceLineNumber);

    /// <summary>
    /// Assertion that the specified value (<paramref name="value"/>) is between <paramref name="min"/> and
    /// <paramref name="max"/>, inclusive.
    /// </summary>
    /// <remarks>
    /// If not specified, the <i>valueName</i> parameter defaults to the result of calling
    /// <see cref="int.ToString()"/> on the specified <paramref name="value"/>.
    /// </remarks>
    [AssertionMethod]
    public static void IsBetween(int min, int max, int value, string? valueName = null, string? message = null,
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
    {
        // With no name given, the message shows the value itself, for example "7 is between 0 and
        // 5, inclusive".
        valueName ??= value.ToString();

        // Both bounds are inclusive, so a value equal to min or max passes. If min is greater than
        // max, every value fails.
        CheckCondition(min <= value && value <= max, $"{valueName} is between {min} and {max}, inclusive", message,
            priorityIfFail, memberName, sourceFilePath, sourceLineNumber);
    }

    /// <summary>
    /// Assertion that the specified value (<paramref name="value"/>) is between <paramref name="min"/> and
    /// <paramref name="max"/>, inclusive.
    /// </summary>
    /// <remarks>
    /// If not specified, the <i>valueName</i> parameter defaults to the result of calling
    /// <see cref="float.ToString(IFormatProvider)"/> with the invariant culture on the specified
    /// <paramref name="value"/>.
    /// </remarks>
    [AssertionMethod]
    public static void IsBetween(float min, float max, float value, string? valueName = null, string? message = null,
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
    {
        // The invariant culture keeps the default name independent of the user's locale, so 1.5 is
        // always written as "1.5". The min and max in the message are formatted by interpolation
        // with the current culture.
        valueName ??= value.ToString(CultureInfo.InvariantCulture);

        // Any comparison with NaN is false, so a NaN value or a NaN bound always fails this
        // assertion.
        CheckCondition(min <= value && value <= max, $"{valueName} is between {min} and {max}, inclusive", message,
            priorityIfFail, memberName, sourceFilePath, sourceLineNumber);
    }

    /// <summary>
    /// Assertion that the specified float value (<paramref name="value"/>) is greater than
    /// <paramref name="greaterThan"/> or nearly equivalent to it, using <paramref name="tolerance"/>, or if
    /// <see langword="null"/>, then using <see cref="Tolerance.DefaultOffset"/>.
    /// </summary>
    [AssertionMethod]
    public static void IsGreaterThanOrEquivalent(float value, string valueName, float greaterThan,
        Tolerance? tolerance = null, string? message = null, LogLevel priorityIfFail = LogLevel.Error,
        [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null,
        [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(value.IsGreaterThanOrEquivalent(greaterThan, tolerance ?? Tolerance.DefaultOffset),
            $"{valueName} is greater than {greaterThan}, or equivalent", message, priorityIfFail, memberName,
            sourceFilePath, sourceLineNumber);

    /// <summary>
    /// Assertion that the specified float value (<paramref name="value"/>) is greater than
    /// <paramref name="greaterThan"/> (zero when not given) and not nearly equivalent to it, using
    /// <paramref name="tolerance"/>, or if <see langword="null"/>, then using <see cref="Tolerance.DefaultOffset"/>.
    /// </summary>
    [AssertionMethod]
    public static void IsGreaterThanAndNotEquivalent(float value, [CallerArgumentExpression(nameof(value))] string valueName = "", float greaterThan = 0f,
        Tolerance? tolerance = null, string? message = null, LogLevel priorityIfFail = LogLevel.Error,
        [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null,
        [CallerLineNumber] int sourceLineNumber = 0) =>
        CheckCondition(value.IsGreaterThanAndNotEquivalent(greaterThan, tolerance ?? Tolerance.DefaultOffset),
            $"{valueName} is greater than {greaterThan}, and not equivalent", message, priorityIfFail, memberName,
            sourceFilePath, sourceLineNumber);

    /// <summary>
    /// Assertion that the specified <see cref="float"/> <paramref name="value"/> is not
    /// <see cref="float.NaN"/> or infinity.
    /// </summary>
    [AssertionMethod]
    public static void IsNotNanOrInfinity(float value, [CallerArgumentExpression(nameof(value))] string valueName = "", string? message = null,
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
    {
        // This nested assertion is not given the caller's member, file or line. If valueName is
        // null, the failure is therefore reported against this method rather than the original
        // caller.
        IsNotNull(valueName, nameof(valueName));
        // Both NaN and either infinity fail.
        CheckCondition(!float.IsNaN(value) && !float.IsInfinity(value), valueName + " is not NaN or Infinity", message,
            priorityIfFail, memberName, sourceFilePath, sourceLineNumber);
    }

    /// <summary>
    /// Assertion that the specified <see cref="Vector"/> <paramref name="value"/> is not
    /// <see cref="float.NaN"/> or infinity.
    /// </summary>
    [AssertionMethod]
    public static void IsNotNanOrInfinity(Vector value, [CallerArgumentExpression(nameof(value))] string valueName = "", string? message = null,
        LogLevel priorityIfFail = LogLevel.Error, [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
    {
        // As in the float overload, the caller information is not forwarded to this inner check.
        IsNotNull(valueName, nameof(valueName));
        CheckCondition(!value.IsNaN() && !value.IsInfinity(), valueName + " is not NaN or Infinity", message,
            priorityIfFail, memberName, sourceFilePath, sourceLineNumber);
    }

    /// <summary>
    /// Gets or sets a value indicating whether verbose debugging is enabled for Guard-related assertion failures.
    /// </summary>
    public static bool IsVerboseDebuggingEnabled { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether a debugger is attached to the application process in response to some
    /// assertion failure.
    /// </summary>
    public static bool IsDebuggerAttached { get; set; }

    /// <summary>
    /// If a debugger is attached to the current application process, emits a debug message and issues a break into
    /// that debugger.
    /// </summary>
    public static bool Break()
    {
        // Only Debugger.IsAttached is checked here; IsDebuggerAttached is not consulted. Without a
        // debugger this returns false and does nothing else.
        if (!Debugger.IsAttached) return false;

        // The message is written before the break, so it is already in the debug output when
        // execution stops.
        Log.DebugOut("Breakpoint.");

        Debugger.Break();

        return true;
    }

    /// <param name="ex">
    /// An <see cref="Exception"/> that will be logged immediately and thrown, after breaking into a debugger attached
    /// to the application process, if any.
    /// </param>
    public static void Throw(Exception ex,
        [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null,
        [CallerLineNumber] int sourceLineNumber = 0)
    {
        // The full ex.ToString(), including any inner exceptions, is captured before the throw
        // below.
        var logMessage = new LogMessage(ex.Message, ex.ToString(), LogLevel.Error, LogAspect.Guard_ThrownErrors,
            memberName, sourceFilePath, sourceLineNumber);

        // The log block is written before the break, so the exception details are visible while
        // the debugger is stopped.
        Log.DebugOut($"{Str.Nl2}>>> BEGIN THROWN EXCEPTION{Str.Nl2}" +
            $"{logMessage.ToString(true, false)}{Str.Nl2}>>> END THROWN EXCEPTION{Str.Nl2}");

        // Breaking happens before the throw so the debugger stops in the frame that raised the
        // error, before any handler runs.
        Break();

        // This method never returns normally; it always throws the given exception.
        throw ex;
    }

    // Convenience method:
    public static void Throw(string message,
        [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null,
        [CallerLineNumber] int sourceLineNumber = 0) =>
        Throw(new InvalidOperationException(message), memberName, sourceFilePath, sourceLineNumber);

    /// <summary>
    /// The caller information is forwarded, so the log and the exception point at the code that
    /// reached the unexpected state, not at this helper.
    /// </summary>
    public static void ThrowUnexpected(
        [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null,
        [CallerLineNumber] int sourceLineNumber = 0) =>
        Throw("Encountered an unexpected state.", memberName, sourceFilePath, sourceLineNumber);

    /// <summary>
    /// The exception for a value that should not be null here; the caller throws it
    /// (<c>throw Guard.UnexpectedNullValue(nameof(x))</c>).
    /// </summary>
    public static InvalidOperationException UnexpectedNullValue(string valueName) =>
        new($"Unexpected null value: {valueName}.");

    [AssertionMethod]
    private static bool CheckCondition(bool condition, string conditionString, string? message,
        LogLevel priorityIfFail, string? memberName, string? sourceFilePath, int sourceLineNumber)
    {
        // A passing check returns true. A failing check always ends in a throw, so this method
        // never returns false.
        if (condition) return true;

        // A null or whitespace message is replaced with the condition text, so the failure always
        // has something readable.
        if (string.IsNullOrWhiteSpace(message))
        {
            message = "Assertion: \"" + conditionString + "\"";
        }

        // The prefix is added to custom and generated messages alike, and it also goes into the
        // thrown exception.
        message = "Assertion failure: " + message;

        // The debugger break comes before logging and throwing. If no debugger is attached,
        // execution continues straight on to the log and the throw.
        Break();

        // priorityIfFail sets only the log level. The failure throws whatever level is given.
        Log.Message(Resources.Error_Unexpected, message, priorityIfFail, LogAspect.Guard_AssertionFailures,
            true, memberName, sourceFilePath, sourceLineNumber);

        // The exception carries both the raw condition text and the prefixed message. Callers that
        // catch it should expect the "Assertion failure: " prefix in the message.
        throw new AssertionFailureException(conditionString, message);
    }

    /// <summary>
    /// An enum value is shown with its type, for example "LogLevel.Error". A ToString that returns
    /// null yields an empty string instead of a null.
    /// </summary>
    private static string GetValueName<T>(T value)
        where T : struct =>
        value is Enum
            ? $"{value.GetType().Name}.{value}"
            : value.ToString() ?? string.Empty;
}
