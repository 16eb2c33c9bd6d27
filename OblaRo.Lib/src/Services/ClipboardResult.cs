/*
 * Pairs the success flag of a clipboard read with its optional reference-typed value.
 */
namespace OblaRo.Services;

public readonly struct ClipboardResult<TValue>(bool success, TValue? value = default) where TValue : class
{
    public TValue? Value { get; } = value;
    public bool Success { get; } = success;
}
