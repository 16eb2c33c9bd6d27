/*
 * Declares a comparison with another instance that takes a long sort-on argument.
 */
namespace OblaRo.Reporting {
	public interface IOCComparable {
		int Compare(IOCComparable O, long lSortOn);
	}
}
