/*
 * Provides the base for per-media option objects, which serialize as SerializableObject with an
 * Unknown data object type. EmptyMediaOptions is the concrete form that carries no fields.
 */
using OblaRo.Data;

namespace OblaRo.Models
{
	public sealed class EmptyMediaOptions : MediaOptions<EmptyMediaOptions>
	{
	}

    /// <summary>
	/// Base implementation
	/// </summary>
    public abstract class MediaOptions<TSelf> : SerializableObject<TSelf>, IMediaOptions where TSelf : MediaOptions<TSelf>, new()
    {
        protected MediaOptions() : base(DataObjectType.Unknown)
        {
        }
    }
}
