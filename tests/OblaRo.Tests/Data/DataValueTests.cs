using OblaRo.Collections;
using OblaRo.Data;
using Xunit;

namespace OblaRo.Tests.Data;

public class DataValueTests
{
    /// <summary>
    /// An array value converts to a typed read-only array and to the plain enumerable interface.
    /// </summary>
    [Fact]
    public void An_array_value_converts_to_typed_collections()
    {
        Assert.True(DataValue.TryCreate(new[] { 1.5f, 2.5f }, out var data));

        Assert.True(data.TryCreateInstanceAs(typeof(IReadOnlyArray<float>), out var readOnly));
        Assert.Equal(new[] { 1.5f, 2.5f }, Assert.IsAssignableFrom<IReadOnlyArray<float>>(readOnly));

        Assert.True(data.TryCreateInstanceAs(typeof(IEnumerable<float>), out var enumerable));
        Assert.Equal(new[] { 1.5f, 2.5f }, Assert.IsAssignableFrom<IEnumerable<float>>(enumerable));
    }

    /// <summary>
    /// An arrowhead stored as its text reads back as the same head.
    /// </summary>
    [Fact]
    public void A_stored_arrowhead_reads_back()
    {
        var head = new OblaRo.Spatial.Arrowhead(3, 5, 0.25f, 0.5f);
        Assert.True(DataValue.TryCreate(head, out var data));

        Assert.True(data.TryCreateInstanceAs(typeof(OblaRo.Spatial.Arrowhead), out var read));
        Assert.Equal(head, read);
    }

    /// <summary>
    /// An angle stored as its degrees reads back as the same angle.
    /// </summary>
    [Fact]
    public void A_stored_angle_reads_back()
    {
        var angle = new OblaRo.Spatial.Angle(30);
        Assert.True(DataValue.TryCreate(angle, out var data));

        Assert.True(data.TryCreateInstanceAs(typeof(OblaRo.Spatial.Angle), out var read));
        Assert.Equal(angle, read);
    }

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
