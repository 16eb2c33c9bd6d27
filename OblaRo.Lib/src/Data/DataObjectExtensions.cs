using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Graphics;
using OblaRo.Graphics.Effects;
using OblaRo.Graphics.Geometry;
using OblaRo.Graphics.Layout;
using OblaRo.Models;

namespace OblaRo.Data;

public static class DataObjectExtensions
{
	/// <summary>
	/// Gets or sets the current data context for creating new instances.
	/// </summary>
	public static IDataContext? DataContext { get; set; }

	#region IDataObject Extensions

	/// <summary>
	/// Converts a source ISerializable object to an IDataObject.
	/// </summary>
	/// <param name="s">The source serializable object.</param>
	/// <returns>An IDataObject containing all data fields from the source object.</returns>
	/// <exception cref="ArgumentNullException">Thrown when the source object is null.</exception>
	public static IDataObject ToDataObject(this ISerializable s)
	{
		if (s == null) throw new ArgumentNullException(nameof(s));

		// Type and SubType are copied first so the result can later be mapped back to its concrete
		// class.
		var data = new DataObject { Type = s.Type, SubType = s.SubType };
		s.CopyTo(data);
		return data;
	}

	/// <summary>
	/// Converts a source ISerializable object to an array of data values.
	/// </summary>
	/// <param name="s">The source serializable object.</param>
	/// <returns>An array of data values containing all fields from the source object.</returns>
	public static DataValue[] ToDataValues(this ISerializable s)
	{
		// The array is sized to the field count because the array overload of CopyTo requires an
		// exact match and writes by field index.
		var values = new DataValue[s.DataFields.Count];
		s.CopyTo(values);
		return values;
	}

	public static DataValue ToDataValue(this IDataObject data) => new DataValue(data);

	public static DataValue ToDataValue(this IEnumerable<ISerializable> source) =>
		DataValue.TryCreate(source, out var value) ? value! : throw new Exception("Failed to create data value.");

	/// <summary>
	/// Attempts to create an instance of the serializable object from the data object.
	/// </summary>
	/// <param name="data">The data object to deserialize from.</param>
	/// <param name="value">When successful, returns the created instance.</param>
	/// <returns>True if the instance was successfully created; otherwise, false.</returns>
	public static bool TryCreateInstance(this IDataObject data, [NotNullWhen(true)] out object? value) =>
		TryCreateInstanceAs(data,
			data != null ?
			data.GetDeserializingType() :
			null,
			out value);

	public static bool TryCreateInstance<T>(this IDataObject data, [NotNullWhen(true)] out T? value) where T : class, ISerializable
	{
		var type = data.GetDeserializingType(typeof(T));
		if (TryCreateInstanceAs(data, type, out var instance))
		{
			if (instance is T obj)
			{
				value = obj;
				return true;
			}
		}

		value = null;
		return false;
	}

	/// <summary>
	/// Attempts to create an instance of the specified type from the data object.
	/// </summary>
	/// <param name="data">The data object to deserialize from.</param>
	/// <param name="type">The type to create an instance of.</param>
	/// <param name="value">When successful, returns the created instance.</param>
	/// <returns>True if the instance was successfully created; otherwise, false.</returns>
	public static bool TryCreateInstanceAs(this IDataObject? data, Type? type, [NotNullWhen(true)] out object? value)
	{
		try
		{
			if (data == null || type == null)
			{
				value = null;
				return false;
			}

			// Determine actual type if data contains type information
			var dataType = data.GetDeserializingType(type);

			// The stored type tag may only narrow the requested type; an unrelated or base type
			// from the data is ignored.
			if (dataType != type && dataType != null && type.IsAssignableFrom(dataType))
			{
				type = dataType;
			}

			ISerializable serializable = null!;

			// Record types are created with the current data context
			if (typeof(IRecord).IsAssignableFrom(type))
			{
				// Records need a data context in their constructor; without one set, creation
				// fails instead of throwing.
				var dataContext = DataContext;
				if (dataContext == null)
				{
					value = null;
					return false;
				}
				serializable = (ISerializable)Activator.CreateInstance(type, [dataContext])!;
			}
			else
			{
				serializable = (ISerializable)Activator.CreateInstance(type)!;
			}

			if (data != null)
			{
				data.CopyTo(serializable);
			}
			value = serializable;
			return true;
		}
		catch (Exception)
		{
			value = null;
			return false;
		}
	}

	/// <summary>
	/// Copies all data fields from the source object to the destination object.
	/// </summary>
	/// <param name="source">The source data object.</param>
	/// <param name="destination">The destination serializable object.</param>
	public static void CopyTo(this IDataObject source, ISerializable destination)
	{
		foreach (var field in destination.DataFields)
		{
			// Fields absent from the source or not convertible to the field type keep their
			// existing values.
			if (source.TryGet(field.Type, field.Name, out var v))
			{
				field.SetValue(destination, v);
			}
		}
	}

	/// <summary>
	/// Copies values from the source array to the destination object.
	/// </summary>
	/// <param name="source">The source array of data values.</param>
	/// <param name="destination">The destination serializable object.</param>
	/// <exception cref="ArgumentException">Thrown when the value arrays don't match in size.</exception>
	public static void CopyTo(this DataValue[] source, ISerializable destination)
	{
		var fields = destination.DataFields;
		// Also throws when the source array is null, because null never equals the count.
		if (fields.Count != source?.Length)
			throw new ArgumentException("Value counts do not match.");

		foreach (var field in fields)
		{
			// Relies on each field's Index lying within 0 to count minus one.
			if (source[field.Index].TryCreateInstanceAs(field.Type, out var value))
			{
				field.SetValue(destination, value);
			}
		}
	}

	/// <summary>
	/// Copies all data fields from the source object to the destination data object as DataValues.
	/// </summary>
	/// <param name="source">The source serializable object.</param>
	/// <param name="destination">The destination data object.</param>
	public static void CopyTo(this ISerializable source, IDataObject destination)
	{
		foreach (var field in source.DataFields)
		{
			// Fields whose value cannot become a DataValue are skipped; a field that is null
			// clears any earlier entry of that name.
			if (DataValue.TryCreate(field.GetValue(source), out var value))
			{
				destination.Set(field.Name, value);
			}
		}
	}

	/// <summary>
	/// Copies values from the source object to the destination array.
	/// </summary>
	/// <param name="source">The source serializable object.</param>
	/// <param name="destination">The destination array of data values.</param>
	/// <exception cref="ArgumentException">Thrown when the value arrays don't match in size.</exception>
	public static void CopyTo(this ISerializable source, DataValue[] destination)
	{
		var fields = source.DataFields;
		if (fields.Count != destination?.Length)
			throw new ArgumentException("Value counts do not match.");

		foreach (var field in fields)
		{
			if (DataValue.TryCreate(field.GetValue(source), out var value))
			{
				destination[field.Index] = value;
			}
		}
	}

	public static Type? GetDeserializingType(this IDataObject? source, Type? knownType = null)
	{
		// For graphics interfaces the requested type decides first; the subtype is appended to
		// that interface's namespace with a fixed suffix, so a subtype "Linear" under IBrush looks
		// up "LinearBrush".
		if (knownType?.IsInterface is true && knownType.Namespace?.StartsWith(typeof(OblaRo.Graphics.Drawing).Namespace!) is true)
		{
			var subType = source?.SubType;
			if (!String.IsNullOrEmpty(subType))
			{
				if (typeof(ILayout).IsAssignableFrom(knownType))
				{
					// Type.GetType returns null when the name is unknown, which makes creation
					// fail.
					return Type.GetType(typeof(ILayout).Namespace + "." + subType + "Layout");
				}
				else
				if (typeof(IGeometry).IsAssignableFrom(knownType))
				{
					return Type.GetType(typeof(IGeometry).Namespace + "." + subType);
				}
				else
				if (typeof(IBrush).IsAssignableFrom(knownType))
				{
					return Type.GetType(typeof(IBrush).Namespace + "." + subType + "Brush");
				}
				else
				if (typeof(IEffect).IsAssignableFrom(knownType))
				{
					return Type.GetType(typeof(IEffect).Namespace + "." + subType + "Effect");
				}
			}

			if (typeof(IStyle).IsAssignableFrom(knownType))
			{
				return typeof(OblaRo.Graphics.Style);
			}
			else
			if (typeof(IDrawing).IsAssignableFrom(knownType))
			{
				return typeof(OblaRo.Graphics.Drawing);
			}
			else
			if (typeof(IStroke).IsAssignableFrom(knownType))
			{
				return typeof(OblaRo.Graphics.Stroke);
			}
			else
			if (typeof(IViewport).IsAssignableFrom(knownType))
			{
				return typeof(OblaRo.Graphics.Viewport);
			}
		}

		// Without a graphics interface match, the stored type tag picks the class; each tag has
		// its own namespace and suffix convention.
		switch (source?.Type)
		{
			case null:
			case DataObjectType.Unknown:
				break;
			case DataObjectType.Layout:
				return Type.GetType(typeof(OblaRo.Drawing.Layout).Namespace + "." + source.SubType + "Layout");
			case DataObjectType.Record:
				return Type.GetType(typeof(OblaRo.Models.Record).Namespace + "." + source.SubType);
			case DataObjectType.Settings:
				return Type.GetType(typeof(OblaRo.Settings.AppSettings).Namespace + "." + source.SubType + "Settings");
			case DataObjectType.Shape:
				return Type.GetType(typeof(OblaRo.Spatial.Shape).Namespace + "." + source.SubType);
			case DataObjectType.Style:
				return Type.GetType(typeof(OblaRo.Drawing.Style).Namespace + "." + source.SubType + "Style");
			case DataObjectType.Viewport:
				return typeof(OblaRo.Spatial.Viewport);
			case DataObjectType.Brush:
				return Type.GetType(typeof(OblaRo.Drawing.Brush).Namespace + "." + source.SubType + "Brush");
			case DataObjectType.Drawing:
				return source.SubType?.EndsWith("Annotation") == true ?
					Type.GetType(typeof(OblaRo.Drawing.Annotations.Annotation).Namespace + "." + source.SubType) :
					Type.GetType(typeof(OblaRo.Drawing.CanvasDrawing).Namespace + "." + source.SubType + "Drawing");
			case DataObjectType.Effect:
				return Type.GetType(typeof(OblaRo.Drawing.Effects.Effect).Namespace + "." + source.SubType + "Effect");
			case DataObjectType.ActivityDetails:
				return Type.GetType(typeof(OblaRo.Models.IActivityDetails).Namespace + "." + source.SubType + "ActivityDetails");
			case DataObjectType.Stroke:
				return typeof(OblaRo.Drawing.Stroke);
			case DataObjectType.Highlighter:
				return typeof(OblaRo.Models.Highlighter);
			default:
				// A tag outside the listed ones throws; callers using TryCreateInstanceAs turn
				// this into false.
				throw new ArgumentOutOfRangeException();
		}

		return null;
	}

	#endregion IDataObject Extensions
}
