/*
 * Placeholder fourth-level media with empty options and no media source record.
 */
using OblaRo.Data;

namespace OblaRo.Models
{
	public sealed class L4None : L4Media<L4None, EmptyMediaOptions, IL3Media>, IL4None
	{
		public override IMediaSourceRecord MediaSourceRecord => null;
	}
}
