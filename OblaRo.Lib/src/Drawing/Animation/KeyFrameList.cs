/*
 * Keeps key frames in position order and finds the pair of frames around a given time, so a value
 * can be interpolated between them. TryGetInterpolatedValue takes a snapshot of the frames, asks
 * IndexOf for the frame at or before the time, and then uses that frame alone or that frame with
 * its successor. IndexOf first tries cheap shortcuts, then the cached result of the last lookup,
 * and only then scans. The cache is tied to the snapshot array it came from and is cleared after
 * each collection change.
 */
using System;
using System.Collections.Generic;
using OblaRo.Collections;

namespace OblaRo.Drawing.Animation; 

/// <summary>
/// Convenience list for plain KeyFrame&lt;TValue&gt; frames, letting callers add a value and a
/// position without building the frame.
/// </summary>
public class KeyFrameList<TValue> : KeyFrameList<KeyFrame<TValue>, TValue> where TValue : class
{
    public void Add(TValue value, TimeSpan position)
    {
        Add(new KeyFrame<TValue>(value, position));
    }
}

public class KeyFrameList<TKeyFrame, TValue> : IndexedList<TKeyFrame> where TKeyFrame : KeyFrame<TValue>
    where TValue : class
{
    /// <summary>
    /// Cache of the last lookup: the found index, its successor, and the snapshot array it was
    /// computed on.
    /// </summary>
    private int _recentIndexOf = -1;
    private int _recentIndexOfNext = -1;
    private IReadOnlyArray<KeyFrame<TValue>> _recentIndexOfValues;

    public KeyFrameList()
    {
        // IndexOf assumes frames ascend by Position, and PositionComparison is installed as the
        // list's Sorter to compare them that way.
        Sorter = PositionComparison;
    }

    public virtual bool TryGetInterpolatedValue(TimeSpan time, out TValue value)
    {
        IReadOnlyArray<TKeyFrame> values = ReadOnly;

        value = null!;

        // Example with frames at 0s, 2s and 4s and time 3s: index is 1, so the value comes from
        // the 2s frame toward the 4s frame.
        int index = IndexOf(time, values);
        // -1 means the list is empty or the time is before the first frame. Only an empty list
        // fails; otherwise the result is GetDefaultValue, which is null unless overridden.
        if (index == -1)
        {
            if (Count == 0)
                return false;

            value = GetDefaultValue();
            return true;
        }

        TKeyFrame beginFrame = values[index];
        // At or past the last frame there is no successor, so that frame's value is used
        // unchanged.
        if (index == values.Count - 1)
        {
            value = beginFrame.Value;
            return true;
        }

        TKeyFrame endFrame = values[index + 1];
        value = beginFrame.GetCurrentValue(time, endFrame);

        return true;
    }

    public int IndexOf(TimeSpan time)
    {
        return IndexOf(time, ReadOnly);
    }

    protected int IndexOf(TimeSpan time, IReadOnlyArray<KeyFrame<TValue>> values)
    {
        // Shortcut tests

        // No values or key value playbackPosition is greater than the specified time
        if (values.Count == 0 || values[0]?.Position > time)
            return -1;

        // Last key value playbackPosition is less than the specified time
        if (values[values.Count - 1]?.Position < time)
            return values.Count - 1;

        // Use recent index_of value if it is from the same values array and still valid
        int recentIndexOf = _recentIndexOf;
        int recentIndexOfNext = _recentIndexOfNext;
        // The cached index is reused only for the same snapshot, and only while the time lies from
        // the cached frame up to just before its successor. Reusing it on another snapshot could
        // index a different set of frames.
        if (ReferenceEquals(_recentIndexOfValues, values))
            if (recentIndexOf >= 0 && recentIndexOf < values.Count && values[recentIndexOf].Position <= time)
            {
                if (recentIndexOf == values.Count - 1)
                    return recentIndexOf;

                if (recentIndexOfNext >= 0 && recentIndexOfNext < values.Count &&
                    values[recentIndexOfNext].Position > time)
                    return recentIndexOf;
            }

        int index = IndexOf(time, 0, values.Count - 1, values);

        _recentIndexOf = index;
        _recentIndexOfNext = index + 1;
        _recentIndexOfValues = values;

        return index;
    }

    private int IndexOf(TimeSpan time, int beginIndex, int endIndex, IReadOnlyArray<KeyFrame<TValue>> values)
    {
        if (beginIndex - endIndex <= 3)
        {
            // Returns the first frame at or before the time whose successor is at or after it. For
            // frames at 0s, 1s and 2s and time 1s, this gives index 0. It returns -1 if no frame
            // qualifies.
            for (int i = beginIndex; i <= endIndex; i++)
            {
                if (values[i].Position <= time)
                {
                    if (i == values.Count - 1 || values[i + 1].Position >= time)
                        return i;
                }
            }

            return -1;
        }

        int pivotIndex = (endIndex + beginIndex) / 2;
        TimeSpan pivot = values[pivotIndex]?.Position ?? TimeSpan.MaxValue;
        if (pivot == time)
            return pivotIndex;

        if (pivot > time)
            return IndexOf(time, beginIndex, pivotIndex - 1, values);

        return IndexOf(time, pivotIndex + 1, endIndex, values);
    }

    /// <summary>
    /// Value reported for a time before the first frame of a non-empty list.
    /// </summary>
    protected virtual TValue GetDefaultValue()
    {
        return null!;
    }

    protected override void OnEndChanging(ICollectionChanges<TKeyFrame> items)
    {
        base.OnEndChanging(items);

        // Any insert, removal or reorder can move frames, so the cached indices are dropped.
        _recentIndexOf = -1;
        _recentIndexOfNext = -1;
    }

    /// <summary>
    /// Frames that are null compare as TimeSpan.MaxValue, so they sort after every real frame.
    /// </summary>
    private static int PositionComparison(KeyFrame<TValue> x, KeyFrame<TValue> y)
    {
        return Comparer<TimeSpan>.Default.Compare(
            x?.Position ?? TimeSpan.MaxValue,
            y?.Position ?? TimeSpan.MaxValue
        );
    }
}

public static class KeyFrameList
{
    /// <summary>
    /// Builds a key-frame list bound to the given animatable property.
    /// </summary>
    public static AnimatablePropertyKeyFrameList<AnimatablePropertyKeyFrame<TTarget, TValue>, TTarget, TValue>
        Create<TTarget, TValue>(
            AnimatablePropertyBase<TTarget, TValue> property) where TTarget : class where TValue : class
    {
        return new AnimatablePropertyKeyFrameList<AnimatablePropertyKeyFrame<TTarget, TValue>, TTarget, TValue>(
            property);
    }
}
