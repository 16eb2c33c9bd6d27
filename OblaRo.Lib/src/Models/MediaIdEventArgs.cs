/*
 * Event arguments that carry a single MediaId value.
 */
namespace OblaRo.Models;

public class MediaIdEventArgs : ValueEventArgs<MediaId>
{
	public MediaIdEventArgs(MediaId mediaId)
		: base(mediaId)
	{
	}
}
