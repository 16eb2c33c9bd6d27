/*
 * Parameter for exit, carrying a settable cancellation flag.
 */
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Commands
{
	public class ExitCommandParameter
	{
		public bool IsCanceled { get; set; }
	}
}
