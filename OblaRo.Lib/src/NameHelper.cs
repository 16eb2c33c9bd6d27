using System;
using System.Linq;

namespace OblaRo
{
    /// <summary>
    /// Contains methods for parsing and formatting personal names.
    /// </summary>
    /// <remarks>
    /// Please be aware of considerations around handling personal names in the general case 
    /// which can be found in <a href="http://www.w3.org/International/questions/qa-personal-names">Personal names around the world</a>,
    /// and <a href="https://www.kalzumeus.com/2010/06/17/falsehoods-programmers-believe-about-names/">Falsehoods Programmers Believe About Names</a>.
    /// </remarks>
    /// <seealso cref="PersonName"/>
    public static class NameHelper
    {
        /// <summary>
        /// Gets the last then first initials of a given name, and joins them with an optional delimiter string.
        /// </summary>
        /// <param name="name">
        /// The personal name to be parsed.
        /// </param>
        /// <param name="afterEach">
        /// An optional delimiter string which will follow each initial.
        /// </param>
        /// <param name="isLastNameFirst">
        /// <c>true</c> if the provided <paramref name="name"/> has the last name first;
        /// otherwise, <c>false</c>.
        /// </param>
        public static string GetLastFirstInitials(string name, string? afterEach = null, bool isLastNameFirst = false)
        {
            // Always two entries, first name at 0 and last at 1, empty strings when the name is
            // null or whitespace.
            var names = SplitToFirstLast(name, isLastNameFirst);
            afterEach = afterEach ?? string.Empty;
            // Trimming commas and spaces first means an empty part yields no initial and no
            // delimiter.
            var firstInitial = names[0].Trim(new[] { ',', ' ' });
            if (firstInitial.Length > 0)
            {
                firstInitial = firstInitial.Substring(0, 1) + afterEach;
            }
            var lastInitial = names[1].Trim(new[] { ',', ' ' });
            if (lastInitial.Length > 0)
            {
                lastInitial = lastInitial.Substring(0, 1) + afterEach;
            }
            // Last initial comes first: "John Smith" with "." gives "S.J.".
            return lastInitial + firstInitial;
        }

        /// <summary>
        /// Gets the first initial then last name of a given personal name.
        /// </summary>
        /// <param name="name">
        /// The personal name to format.
        /// </param>
        /// <param name="isLastNameFirst">
        /// <c>true</c> if the <paramref name="name"/> has the last name first;
        /// otherwise, <c>false</c>.
        /// </param>
        public static string GetFirstInitialLastName(string name, bool isLastNameFirst = false)
        {
            // "John Smith" gives "J Smith"; a single word "Smith" gives "Smith" because the outer
            // trim drops the leading space.
            var names = SplitToFirstLast(name, isLastNameFirst);
            var firstInitial = names[0].Trim(new[] { ',', ' ' });
            if (firstInitial.Length > 0)
            {
                firstInitial = firstInitial.Substring(0, 1);
            }
            return (firstInitial + " " + names[1]).Trim(new[] { ' ' });
        }

        /// <summary>
        /// Splits the provided personal name into first and last name parts.
        /// </summary>
        /// <returns>
        /// An array of two items, the first index is always the first name,
        /// and the second index is always the last name.
        /// </returns>
        /// <param name="name">
        /// The personal name to split.
        /// </param>
        /// <param name="isLastNameFirst">
        /// <c>true</c> if the name is expected to have the last name first;
        /// otherwise <c>false</c>.
        /// </param>
        /// <remarks>
        /// Under normal circumstances the parameter, <paramref name="isLastNameFirst"/>,
        /// shold be <c>true</c> if the provide personal <paramref name="name"/> follows
        /// the 'Last, First' pattern; or <c>false</c> if the personal name follows the
        /// 'First Last' pattern.
        /// </remarks>
        public static string[] SplitToFirstLast(string name, bool isLastNameFirst = false)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return new[] { string.Empty, string.Empty };
            }
            // In 'Last, First' form the text before the first comma is the last name and
            // everything after it is the first name.
            if (isLastNameFirst)
            {
                var names = name.Split(new[] { ',' });
                if (names.Length == 1)
                {
                    // No comma means the whole text is treated as the last name, with an empty
                    // first name.
                    return new[] { string.Empty, names[0].Trim(new[] { ' ', ',' }) };
                }
                // Rejoining with commas keeps extra commas inside the first name: "Smith, John,
                // Jr" gives first "John, Jr".
                var last = string.Join(",", names.Skip(1)).Trim(new[] { ' ', ',' });
                return new[] { last, names[0].Trim(new[] { ',', ' ' }) };
            }
            else
            {
                // Splitting on single spaces: only the final word is the last name, so "Mary Ann
                // Lee" gives "Mary Ann" and "Lee".
                var names = name.Split(new[] { ' ' });
                if (names.Length == 1)
                {
                    return new[] { string.Empty, names[0].Trim(new[] { ' ', ',' }) };
                }
                // Consecutive spaces produce empty pieces that rejoin as spaces, and only the
                // outer ends are trimmed.
                var first = string.Join(" ", names.Take(names.Length - 1)).Trim(new[] { ' ', ',' });
                return new[] { first, names.Last().Trim(new[] { ',', ' ' }) };
            }
        }

        /// <summary>
        /// Joins the given first name and last name together.
        /// </summary>
        /// <param name="firstName">
        /// The first name to be joined.
        /// </param>
        /// <param name="lastName">
        /// The last name to be joined.
        /// </param>
        /// <param name="lastBeforeFirst">
        /// <c>true</c> if the last name is expected come before the first name;
        /// otherwise <c>false</c> if the last name should follow the the first name.
        /// </param>
        /// <remarks>
        /// Under normal circumstances, if <paramref name="lastBeforeFirst"/> is <c>true</c>,
        /// then the name should follow the 'Last, First' pattern.
        /// Otherwise, if <paramref name="lastBeforeFirst"/> is <c>false</c>, 
        /// then the name should follow the 'First Last' pattern.
        /// </remarks>
        public static string JoinName(string firstName, string lastName, bool lastBeforeFirst = false)
        {
            // Either part may be null; the outer trim removes a dangling ", " or space, so only
            // last name "Smith" gives "Smith".
            if (lastBeforeFirst)
            {
                return (lastName?.Trim(new[] { ',', ' ' }) + ", " +
                    firstName?.Trim(new[] { ',', ' ' })).Trim(new[] { ',', ' ' });
            }
            return (firstName?.Trim(new[] { ',', ' ' }) + " " +
                lastName?.Trim(new[] { ',', ' ' })).Trim(new[] { ',', ' ' });
        }
    }
}
