/*
 * Checks GetLastFirstInitials: "John Smith" with "." gives "S.J.", each initial followed by the
 * separator, and a blank name gives an empty string.
 */
using OblaRo;
using Xunit;

namespace OblaRo.Tests.Core;

public class NameHelperTests
{
    [Theory]
    [InlineData("John Smith", ".", false, "S.J.")]
    [InlineData("Smith, John", "", true, "SJ")]
    [InlineData("   ", ".", false, "")]
    public void LastFirstInitials_puts_the_last_initial_first(string name, string afterEach, bool lastNameFirst, string expected)
    {
        Assert.Equal(expected, NameHelper.GetLastFirstInitials(name, afterEach, lastNameFirst));
    }
}
