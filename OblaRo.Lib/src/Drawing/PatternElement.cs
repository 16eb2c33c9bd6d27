/*
 * Base types for pattern elements. The generic one lets each concrete element create an empty
 * instance of its own type through its parameterless constructor.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
	public abstract class PatternElement<TSelf> : PatternElement where TSelf : PatternElement<TSelf>, new()
	{
		public override BrushElement CloneEmpty() => new TSelf();
	}

	public abstract class PatternElement : ColorBrushElement
	{
	}
}
