namespace OblaRo.Media;

///<summary>
/// Helpers for testing and combining media status flags.
/// </summary>
public static class MediaStatusExtensions
{
    /// <summary>
    /// Return true if no flags other than the given flags are set
    /// </summary>
    /// <param name="s">Status to check</param>
    /// <param name="all">Flags that are allowed to be set</param>
    /// <returns>Whether 'all' is true</returns>
    public static bool IsAll(this MediaStatus s, MediaStatus all)
    {
        // Unknown is the empty flag set, so the test below would pass only for an empty status;
        // rejecting it keeps a caller from asking a meaningless question.
        if (all == MediaStatus.Unknown)
        {
            throw new ArgumentException("Unable to test for unknown unknowns.");
        }

        // True when s has no bits outside all. For example, Loaded|Reloading passes against
        // Loaded|Reloading|Enhancing, but Loaded|Error does not.
        return (s | all) == all;
    }

    /// <param name="s">Status to check</param>
    /// <param name="any">At least one flag we want to check is set</param>
    /// <returns>Whether 'any' is true</returns>
    public static bool IsAny(this MediaStatus s, MediaStatus any)
    {
        // An empty mask can never overlap anything, so Unknown is rejected here for the same
        // reason as in IsAll.
        if (any == MediaStatus.Unknown)
        {
            throw new ArgumentException("Unable to test for unknown unknowns.");
        }

        return (s & any) != 0;
    }

    /// <summary>
    /// Failed if it's missing or has an error
    /// </summary>
    public static bool IsAllFailed(this MediaStatus s)
    {
        // True for Error, Missing or both together. An Unknown status also passes, because it has
        // no flags set.
        return s.IsAll(MediaStatus.Error | MediaStatus.Missing);
    }

    /// <summary>
    /// Media is loaded, enhancing, or reloading.  Basically any state that covers loaded media.
    /// </summary>
    public static bool IsAllLoaded(this MediaStatus s)
    {
        return s.IsAll(MediaStatus.Loaded | MediaStatus.Reloading | MediaStatus.Enhancing);
    }

    /// <summary>
    /// Media is loaded, enhancing, or reloading.  Basically any state that covers loaded media.
    /// </summary>
    public static bool IsAnyLoaded(this MediaStatus s)
    {
        return s.IsAny(MediaStatus.Loaded | MediaStatus.Reloading | MediaStatus.Enhancing);
    }

    /// <summary>
    /// Returns true if status is loaded or failed
    /// </summary>
    public static bool IsFinal(this MediaStatus s)
    {
        // A status mixing loaded and failed flags fails both tests, so it is not final.
        return s.IsAllLoaded() || s.IsAllFailed();
    }

    /// <summary>
    /// Merges a stack of statuses together by combining all of their flags.
    /// </summary>
    public static MediaStatus Aggregate(this IEnumerable<MediaStatus> statuses)
    {
        // Starts from the empty set, so an empty sequence yields Unknown.
        MediaStatus newStatus = MediaStatus.Unknown;

        foreach (var status in statuses)
        {
            newStatus |= status;
        }

        return newStatus;
    }
}
