/*
 * Delegate type for handlers taking a sender and RawKeyEventArgs.
 */
namespace OblaRo.Devices
{
	public delegate void RawKeyEventHandler( object sender, RawKeyEventArgs args );
}
