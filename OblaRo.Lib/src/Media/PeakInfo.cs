namespace OblaRo.Media;

///<summary>Peak information</summary>
///<remarks>The min and max are stored separately so that the magnitude can be calculated. (min is negative)</remarks>
public readonly struct PeakInfo
{
    ///<summary>Constructor</summary>
    ///<param name="min">Minimum sample for the peak</param>
    ///<param name="max">Maximum sample for the peak</param>
    ///<param name="time">Time of the peak</param>
    public PeakInfo(float min, float max, TimeSpan time)
    {
        Max = max;
        Min = min;
        Time = time;
    }

    ///<summary>Magnitude of the peak</summary>
    public float Magnitude
    {
        // Min is negative, so -Min is its size. For example, min -0.8 and max 0.5 give a magnitude
        // of 0.8.
        get => Math.Max(Max, -Min);
    }

    ///<summary>The minimum (negative) sample</summary>
    public readonly float Min;

    ///<summary>The maximum (positive) sample</summary>
    public readonly float Max;

    ///<summary>The moment the peak occurred</summary>
    public readonly TimeSpan Time;
};
