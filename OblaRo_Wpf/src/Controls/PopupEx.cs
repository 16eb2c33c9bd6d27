/*
 * While open, nudges HorizontalOffset each time the placement target is queried for a cursor,
 * detaching that handler on close.
 */
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace OblaRo.Controls;

public class PopupEx : Popup
{
	#region Overrides of Popup

	protected override void OnOpened(EventArgs e)
	{
		PlacementTarget.QueryCursor += friend_QueryCursor;
		base.OnOpened(e);
	}

	protected override void OnClosed(EventArgs e)
	{
		PlacementTarget.QueryCursor -= friend_QueryCursor;
		base.OnClosed(e);
	}

	#endregion
	void friend_QueryCursor(object sender, QueryCursorEventArgs e)
	{
		// The offset moves by 0.1 and straight back, so it ends unchanged.
		HorizontalOffset += 0.1;
		HorizontalOffset += -0.1;
	}
}
