using OblaRo.Collections;
using OblaRo.Data;
using Xunit;

namespace OblaRo.Tests.Data;

public class DataValueTests
{
    /// <summary>
    /// Data objects whose numbers differ within the given tolerance are equivalent.
    /// </summary>
    [Fact]
    public void Data_objects_compare_numbers_within_the_given_tolerance()
    {
        var a = new DataObject();
        a.Set("Width", 10.0);
        var b = new DataObject();
        b.Set("Width", 10.05);

        Assert.True(a.IsEquivalent(b, Tolerance.Offset(0.1f)));
        Assert.False(a.IsEquivalent(b, Tolerance.None));
    }
}
