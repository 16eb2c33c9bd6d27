/*
 * Integer helpers for true modulus, parity, range checks, clamping, overflow-safe addition, digit
 * counting, and collapsing integer lists into inclusive ranges. TryGetRanges builds its result
 * with ToRanges and reports whether those ranges are compact enough to use in place of the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;

namespace OblaRo.Extensions {
    public static class Int32Extensions {
        /// <summary>
        /// For example, -7 mod 3 gives -7 % 3 = -1, then -1 + 3 = 2, then 2 % 3 = 2, where % alone
        /// gives -1. A mod of 0 throws DivideByZeroException.
        /// </summary>
        public static int Modulus(this int i, int mod) => ((i % mod) + mod) % mod; // Return mod rather than remainder

        public static bool IsEven(this int i) => (i & 0x01) == 0;

        /// <summary>
        /// This works for negatives too: in two's complement -3 &amp; 1 is 1, so the parity test
        /// holds for any int.
        /// </summary>
        public static bool IsOdd(this int i) => (i & 0x01) == 1;

        /// <summary>
        /// An inverted range, with min greater than max, contains nothing.
        /// </summary>
        public static bool IsBetween(this int i, int min, int max) => min <= max && i >= min && i <= max;

        public static int Constrain(this int d, int min, int max) {
            if(d < min) return min;
            if(d > max) return max;
            return d;
        }

        public static int ConstrainedAdd(this int d, int add, int min = int.MinValue, int max = int.MaxValue) {
            // Both bounds are compared before adding, so the sum never overflows int. For example,
            // 2,000,000,000 plus 500,000,000 with the default max returns int.MaxValue.
            if(add > 0 && max - add < d) return max;

            if(add < 0 && min - add > d) return min;

            return d + add;
        }

        public static int CountDigits(this int i) {
            int digits = 0;
            // Zero counts as one digit because the loop body runs once. Math.Abs throws
            // OverflowException for int.MinValue.
            i = Math.Abs(i);
            do {
                digits++;
            } while((i /= 10) >= 1);
            return digits;
        }

        /// <summary>
        /// Ranges are used only for lists over the count threshold (default 25) that shrink to at
        /// most half as many ranges (default 0.5), as for database ids.
        /// </summary>
        public static bool TryGetRanges(this IReadOnlyList<int> values, out IReadOnlyArray<RangeI> ranges,
            int returnFalseIfCountLessThanOrEqualTo = 25, float returnFalseIfUnrangedValuePercent = 0.5f) {
            if(values.Count <= returnFalseIfCountLessThanOrEqualTo) {
                ranges = ReadOnlyArray<RangeI>.Empty;
                return false;
            }
            ranges = values.ToReadOnly().ToRanges();
            // Duplicates count toward values.Count but merge into the ranges. For example, 30
            // values forming 10 ranges pass because 10 <= 15.
            return ranges.Count <= values.Count * returnFalseIfUnrangedValuePercent;
        }

        public static IReadOnlyArray<RangeI> ToRanges(this IReadOnlyArray<int> ints) {
            if(ints.Count == 0) return ReadOnlyArray<RangeI>.Empty;
            var sortedInts = ints.OrderBy(i => i).Distinct().ToArray();
            int start = sortedInts[0];
            if(sortedInts.Length == 1) return new RangeI(start, start).AsReadOnlyArrayOf(false);
            var ranges = new List<RangeI>(); //Always opening <= ending. These ranges are inclusive.
            for(int i = 0; i < sortedInts.Length; i++) {
                // next is clamped to the last item so the final step stays in bounds. For example,
                // [9,1,2,3,7,2] sorts and dedupes to [1,2,3,7,9], which gives ranges 1-3, 7-7 and
                // 9-9.
                int next = sortedInts[Math.Min(i + 1, sortedInts.Length - 1)];
                if((sortedInts[i] + 1 < next) || (i == sortedInts.Length - 1)) {
                    //Consecutive ints aren't next to each other AKA range has ended
                    ranges.Add(new RangeI(start, sortedInts[i]));
                    start = next;
                }
            }
            return ranges.AsReadOnlyArray();
        }
    }
}
