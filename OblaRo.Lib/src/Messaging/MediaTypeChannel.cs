/*
 * A messenger channel value that routes by MediaType: two channels are equal exactly when their
 * MediaType values are equal.
 */
using OblaRo.Models;

namespace OblaRo.Messaging;

public readonly struct MediaTypeChannel(MediaType t) : IEquatable<MediaTypeChannel>
{
    public bool Equals(MediaTypeChannel other)
    {
        return MediaType == other.MediaType;
    }
    public MediaType MediaType { get; } = t;
}
