using OblaRo.Collections;

namespace OblaRo.Spatial;

/// <summary>Convenience for typed clone of self-derived Shape types.</summary>
public abstract class Shape<TSelf> : Shape, ICanClone<TSelf>
	where TSelf : Shape<TSelf>, new() {
	#region Constructors
	/// <summary>Allow derived types to construct any way that they wish.</summary>
	protected Shape() { }

	protected Shape(IReadOnlyArray<Point> points)
		: base(points) {
	}
	#endregion

	public override Shape CloneEmpty() =>
		new TSelf();

	TSelf ICanClone<TSelf>.Clone(bool deepCopy) =>
		(TSelf)Clone(deepCopy)!;
}
