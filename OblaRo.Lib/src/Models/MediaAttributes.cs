/*
 * Defines the attribute objects that media records carry: an observable marker interface, a
 * generic serializable base bound to its own type, and a sealed plain form with no fields.
 */
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Settings;

namespace OblaRo.Models
{
	public interface IMediaAttributes : IObservableObject
	{ }

	public sealed class MediaAttributes : MediaAttributes<MediaAttributes>
	{ }

	public abstract class MediaAttributes<TSelf> : SerializableObject<TSelf>, IMediaAttributes
		where TSelf : MediaAttributes<TSelf>, new()
	{
		protected MediaAttributes()
			: base(DataObjectType.Unknown)
		{ }
	}
}
