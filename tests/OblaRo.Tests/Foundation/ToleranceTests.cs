/*
 * Tests float comparison tolerances in offset, percent and none modes. They cover comparisons in
 * both argument orders, ordered comparisons that count near values as equal, a text form that
 * parses back, bad text and negative tolerances being refused, and rounding and clamping helpers.
 * The last test checks that a serialized effect still matches after one field drifts within the
 * tolerance.
 */
using OblaRo;
using OblaRo.Extensions;
using OblaRo.Graphics.Effects;
using Xunit;

namespace OblaRo.Tests.Foundation;

public class ToleranceTests
{
    /// <summary>
    /// Each row holds a tolerance, two values and whether they should match. Percent 0.1 lets 100
    /// and 91 match but not 100 and 89. NaN never matches itself even with an offset of 1.
    /// DefaultOffset still absorbs a gap of 1e-7.
    /// </summary>
    public static TheoryData<Tolerance, float, float, bool> Comparisons => new()
    {
        { Tolerance.Offset(0.01f), 1f, 1.009f, true },
        { Tolerance.Offset(0.01f), 1f, 1.02f, false },
        { Tolerance.Percent(0.1f), 100f, 91f, true },
        { Tolerance.Percent(0.1f), 100f, 89f, false },
        { Tolerance.None, 1f, 1f, true },
        { Tolerance.None, 1f, 1.000001f, false },
        { Tolerance.Offset(1f), float.NaN, float.NaN, false },
        { Tolerance.DefaultOffset, 0f, 1e-7f, true },
    };

    [Theory]
    [MemberData(nameof(Comparisons))]
    public void Values_match_within_the_tolerance_of_its_mode(Tolerance tolerance, float a, float b, bool expected)
    {
        // Both argument orders are asserted, so a mode whose result depended on which value came
        // first would fail here.
        Assert.Equal(expected, tolerance.AreWithinTolerance(a, b));
        Assert.Equal(expected, tolerance.AreWithinTolerance(b, a));
    }

    /// <summary>
    /// With an offset of 0.5, 1 and 1.6 differ by 0.6, so 1 is only less. 1 and 1.4 differ by 0.4,
    /// so they are equivalent and both ordered checks hold.
    /// </summary>
    [Theory]
    [InlineData(1f, 1.6f, 0.5f, true, false)]
    [InlineData(2f, 1f, 0.5f, false, true)]
    [InlineData(1f, 1.4f, 0.5f, true, true)]
    public void Ordered_comparisons_count_equivalent_values_as_equal(float value, float other, float offset, bool lessOrEquivalent, bool greaterOrEquivalent)
    {
        var tolerance = Tolerance.Offset(offset);
        Assert.Equal(lessOrEquivalent, value.IsLessThanOrEquivalent(other, tolerance));
        Assert.Equal(greaterOrEquivalent, value.IsGreaterThanOrEquivalent(other, tolerance));
        // Strictly less and not equivalent is expected to be the exact opposite of
        // greater-or-equivalent: for 1 against 1.4 it is false because the values are equivalent.
        Assert.Equal(!greaterOrEquivalent, value.IsLessThanAndNotEquivalent(other, tolerance));
    }

    [Theory]
    [InlineData("Offset 0.001")]
    [InlineData("Percent 0.9")]
    [InlineData("None")]
    public void Text_form_reads_back_to_the_same_tolerance(string text)
    {
        // The parsed tolerance must print back as the same text, and that text must parse again to
        // an equal tolerance.
        Assert.True(Tolerance.TryParse(text, out var tolerance));
        Assert.Equal(text, tolerance.ToString());
        Assert.True(Tolerance.TryParse(tolerance.ToString(), out var again));
        Assert.Equal(tolerance, again);
    }

    /// <summary>
    /// An empty string, a negative amount, an unknown mode and a non-numeric amount all fail to
    /// parse.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("Offset -1")]
    [InlineData("Sideways 2")]
    [InlineData("Offset one")]
    public void Bad_text_is_not_a_tolerance(string text) => Assert.False(Tolerance.TryParse(text, out _));

    [Fact]
    public void A_negative_tolerance_is_refused() => Assert.Throws<ArgumentOutOfRangeException>(() => Tolerance.Offset(-0.1f));

    /// <summary>
    /// Halves go away from zero: 2.5 becomes 3 and -2.5 becomes -3, where rounding to even would
    /// give 2 and -2.
    /// </summary>
    [Theory]
    [InlineData(45.6f, 46)]
    [InlineData(2.5f, 3)]
    [InlineData(-2.5f, -3)]
    public void ToInt32_rounds_halves_away_from_zero(float value, int expected) => Assert.Equal(expected, value.ToInt32());

    [Theory]
    [InlineData(-1f, 0f, 1f, 0f)]
    [InlineData(0.5f, 0f, 1f, 0.5f)]
    [InlineData(7f, 0f, 1f, 1f)]
    public void Constrain_keeps_values_within_both_ends(float value, float min, float max, float expected)
    {
        Assert.Equal(expected, value.Constrain(min, max));
        // IsBetween is expected to hold exactly when Constrain leaves the value unchanged: 7
        // clamps to 1, so it is not between 0 and 1.
        Assert.Equal(expected == value, value.IsBetween(min, max));
    }

    [Fact]
    public void Serialized_values_match_within_the_tolerance_given()
    {
        var shadow = new DropShadowEffect();
        // The clone starts equal to the original, so the blur radius set next is the only
        // difference.
        var wider = shadow.Clone();
        ((ISerializable)wider).DataFields.First(f => f.Name == nameof(DropShadowEffect.BlurRadius)).SetValue(wider, shadow.BlurRadius + 0.05f);

        // The field was moved by 0.05, which the 0.1 offset absorbs.
        Assert.True(shadow.IsEquivalent(wider, Tolerance.Offset(0.1f)));
    }
}
