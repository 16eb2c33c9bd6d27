/*
 * Declares an internal class that has only an empty parameterless constructor.
 */
using OblaRo.Collections;

namespace OblaRo
{
	internal class Counter
	{
		public Counter()
		{
		}
	}
}
