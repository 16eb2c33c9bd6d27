namespace OblaRo;

/// <summary>
/// A value as it is after a change and as it was before.
/// </summary>
public readonly struct Change<T>
{
    public Change(T value, T previousValue)
    {
        Value = value;
        PreviousValue = previousValue;
    }

    public T Value { get; }

    public T PreviousValue { get; }

    /// <summary>
    /// True when the value differs from what it was.
    /// </summary>
    public bool Changed => !EqualityComparer<T>.Default.Equals(Value, PreviousValue);

    public override string ToString() => $"{PreviousValue} -> {Value}";
}

public static class Change
{
    public static Change<T> Create<T>(T value, T previousValue) => new(value, previousValue);
}
