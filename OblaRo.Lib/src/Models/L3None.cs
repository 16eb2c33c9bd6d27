/*
 * Placeholder third-level media with empty options and no media source record.
 */
using OblaRo.Data;

namespace OblaRo.Models
{
	public sealed class L3None : L3Media<L3None, EmptyMediaOptions, IL2Media, L4None>, IL3None
	{
		public override IMediaSourceRecord MediaSourceRecord => null;
	}
}
