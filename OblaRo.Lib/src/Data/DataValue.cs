using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ByteSize = Humanizer.Bytes.ByteSize;
using Color = OblaRo.Drawing.Color;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Transcripts;

namespace OblaRo.Data
{
	/// <summary>
	///   Encapsulates data values for persistence.
	/// </summary>
	public readonly partial struct DataValue
	{
		#region Constructors
		/// <summary>
		///   Initializes a new instance of the <see cref="DataValue"/> structure.
		/// </summary>
		/// <param name="value"> The value. </param>
		public DataValue(DateTime value)
			: this(Serialize(value))
		{
		}

		/// <summary>
		///   Initializes a new instance of the <see cref="DataValue"/> structure.
		/// </summary>
		/// <param name="value"> The value. </param>
		public DataValue(double value)
			: this(value, DataValueType.Number)
		{
		}

		/// <summary>
		///   Initializes a new instance of the <see cref="DataValue"/> structure.
		/// </summary>
		/// <param name="value"> The value. </param>
		public DataValue(int value)
			: this(value, DataValueType.Number)
		{
		}

		/// <summary>
		///   Initializes a new instance of the <see cref="DataValue"/> structure.
		/// </summary>
		/// <param name="value"> The value. </param>
		public DataValue(bool value)
			: this(value, DataValueType.Boolean)
		{
		}

		/// <summary>
		///   Initializes a new instance of the <see cref="DataValue"/> structure.
		/// </summary>
		/// <param name="value"> The value. </param>
		public DataValue(string value)
			: this(value, DataValueType.String)
		{
		}

		/// <summary>
		///   Initializes a new instance of the <see cref="DataValue"/> structure.
		/// </summary>
		/// <param name="value"> The value. </param>
		public DataValue(DataValue[] value)
			: this(value, DataValueType.Array)
		{
		}

		/// <summary>
		///   Initializes a new instance of the <see cref="DataValue"/> structure.
		/// </summary>
		/// <param name="value"> The value. </param>
		public DataValue(byte[] value)
			: this(value, DataValueType.Bytes)
		{
		}

		/// <summary>
		///   Initializes a new instance of the <see cref="DataValue"/> structure.
		/// </summary>
		/// <param name="value"> The value. </param>
		public DataValue(IDataObject value)
			: this(value, DataValueType.Object)
		{
		}

		/// <summary>
		///   Initializes a new instance of the <see cref="DataValue"/> structure.
		/// </summary>
		/// <param name="value"> The value. </param>
		/// <param name="type">  The value type. </param>
		private DataValue(object? value, DataValueType type)
		{
			this.Value = value;
			this.Type = type;
		}
		#endregion

		#region Methods: Object Overrides
		/// <inheritdoc />
		public override string ToString()
		{
			return $"{{{this.Type} {this.Value}}}";
		}
		#endregion

		#region Methods
		/// <inheritdoc cref="IEquivalence.IsEquivalent"/>
		public bool IsEquivalent(DataValue other, Tolerance tolerance = default)
		{
			// Values of different types never match, so the number 1 and the string "1" are not
			// equivalent.
			if (other.Type != this.Type) return false;
			switch (this.Type)
			{
				case DataValueType.Object:
				{
					return this.TryGetObject(out var value) && other.TryGetObject(out var otherValue) && value.IsEquivalent(otherValue, tolerance);
				}
				case DataValueType.Boolean:
				{
					return this.TryGetBoolean(out var value) && other.TryGetBoolean(out var otherValue) && value == otherValue;
				}
				case DataValueType.String:
				{
					return this.TryGetString(out var value) && other.TryGetString(out var otherValue) && value == otherValue;
				}
				case DataValueType.Number:
				{
					// Numbers are compared as doubles within the tolerance, so an int 2 and a double 2.0 match, while
					// NaN never matches itself.
					return this.TryGetDouble(out var value) && other.TryGetDouble(out var otherValue) && tolerance.AreWithinTolerance(value, otherValue);
				}
				case DataValueType.Bytes:
				{
					return this.TryGetBytes(out var value) && other.TryGetBytes(out var otherValue) && value.SequenceEqual(otherValue);
				}
				case DataValueType.Array:
				{
					if (this.TryGetArray(out var value) && other.TryGetArray(out var otherValue) && value.Length == otherValue.Length)
					{
						for (var i = 0; i < value.Length; i++)
						{
							if (!value[i].IsEquivalent(otherValue[i], tolerance)) return false;
						}
						return true;
					}
					return false;
				}
				case DataValueType.None:
				{
					// Empty values are never equivalent to each other, even when both are empty.
					return false;
				}
				default:
				{
					throw new InvalidOperationException("Unknown data value type.");
				}
			}
		}

		/// <summary>
		///   Attempts to create an instance of the encapsulated data.
		/// </summary>
		/// <param name="value"> The resulting value. </param>
		/// <returns> false if the instance could not be created. </returns>
		public bool TryCreateInstance(out object? value)
		{
			value = null;
			switch (this.Type)
			{
				case DataValueType.Boolean:
				{
					if (this.TryGetBoolean(out var v))
					{
						value = v;
						return true;
					}
					return false;
				}
				case DataValueType.Array:
				{
					if (this.TryGetArray(out var arr))
					{
						var values = new object?[arr.Length];
						for (var i = 0; i < arr.Length; i++)
						{
							if (arr[i].TryCreateInstance(out var elementValue))
								values[i] = elementValue;
							else
								return false;
						}
						value = values;
						return true;
					}
					return false;
				}
				case DataValueType.Number:
				{
					if (this.TryGetDouble(out var v))
					{
						value = v;
						return true;
					}
					return false;
				}
				case DataValueType.Object:
				{
					// Objects build their own instance, and that object alone decides success.
					return this.TryGetObject(out var dataObject) && dataObject.TryCreateInstance(out value);
				}
				case DataValueType.String:
				{
					if (this.TryGetString(out var v))
					{
						value = v;
						return true;
					}
					return false;
				}
				// Bytes values have no case here and always fail, along with None.
				case DataValueType.None:
				default:
				{
					return false;
				}
			}
		}

		/// <summary>
		///   Attempts to create and instance of the encapsulated data as the specified type.
		/// </summary>
		/// <param name="type"> The type of instance to create. </param>
		/// <param name="value"> The resulting value. </param>
		/// <returns> false if the instance could not be created. </returns>
		public bool TryCreateInstanceAs(Type? type, out object? value)
		{
			value = null;
			if (type is null) return false;

			// Asking for DataValue itself returns this wrapper unchanged, so callers can keep the
			// raw value without any conversion or type check.
			if (type == typeof(DataValue)) // request to get DataValue directly
			{
				value = this;
				return true;
			}

			if (this.Type != DataValueType.Array)
			{
				// Anything that is not an array is converted as a single element, even when the
				// requested type is a collection; a string value asked for as a list goes through
				// element conversion.
				return this.TryCreateElementInstance(type, out value);
			}

			if (!typeof(IEnumerable).IsAssignableFrom(type))
				return false;

			// The element type comes from the first IEnumerable`1 interface found; a non-generic
			// IEnumerable target yields null here and the conversion fails.
			var elementType = (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? type : type.GetInterface("IEnumerable`1"))?.GetGenericArguments()[0];
			if (elementType is null) return false;

			// Elements are first gathered into a List of the element type; the later steps only
			// decide which shape of collection to hand back from that list.
			IList values = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType))!;
			// This cast relies on an Array-typed value always holding a DataValue[], which the
			// Array constructor and TryCreate both produce.
			foreach (object? element in (IEnumerable)this.Value!)
			{
				if (element is DataValue dataValue && dataValue.TryCreateElementInstance(elementType, out object? elementValue))
				{
					values.Add(elementValue);
				}
				else
				{
					// One element that cannot be converted fails the whole collection; no partial
					// list is ever returned.
					return false;
				}
			}

			// The plain List is returned whenever the target accepts it, such as IList<T>,
			// IEnumerable<T> or List<T>, so the branches below run only for other collection
			// types.
			if (type.IsAssignableFrom(values.GetType()))
			{
				value = values;
				return true;
			}

			// Read-only array targets get the items through a cast to the element type, so the
			// result is built from the converted values rather than the list itself.
			if (typeof(IReadOnlyArray).IsAssignableFrom(type))
			{
				value = typeof(DataValue).GetMethod(nameof(ToReadOnlyOf), BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(elementType).Invoke(null, new object[] { values });
				return true;
			}

			if (type.IsArray)
			{
				// Array targets are filled through SetValue so that the runtime element type
				// matches elementType and not object.
				var arr = Array.CreateInstance(elementType, values.Count);
				for (var i = 0; i < values.Count; i++)
				{
					arr.SetValue(values[i], i);
				}
				value = arr;
				return true;
			}

			// The last fallback is an ObservableList of the element type, used only when the
			// target type can hold one.
			Type observableListType = typeof(ObservableList<>).MakeGenericType(elementType);
			if (type.IsAssignableFrom(observableListType))
			{
				IList observableList = (IList)Activator.CreateInstance(observableListType)!;
				foreach (object? item in values)
				{
					observableList.Add(item);
				}
				value = observableList;
				return true;
			}
				
			return false;
		}

		/// <summary>
		///   Builds a read-only array of the specified element type from the values.
		/// </summary>
		private static object ToReadOnlyOf<T>(IList values) => values.Cast<T>().ToReadOnly();

		/// <summary>
		///   Attempts to create and instance of the encapsulated data as the specified type.
		/// </summary>
		/// <param name="type"> The type of instance to create. </param>
		/// <param name="value"> The resulting value. </param>
		/// <returns> false if the instance could not be created. </returns>
		private bool TryCreateElementInstance(Type type, out object? value)
		{
			value = null;

			// An empty value, whether of type None or holding null, never converts to any type.
			if (this.IsEmpty) return false;

			// A wrapped value that already fits the requested type is returned as is; this also
			// covers strings asked for as string.
			if (type.IsAssignableFrom(this.Value?.GetType()))
			{
				value = this.Value;
				return true;
			}

			// Objects convert only into types that implement ISerializable, and that object
			// decides the outcome; a false result is not retried by the string parsing below.
			if (this.Value is IDataObject dataObject && typeof(ISerializable).IsAssignableFrom(type))
			{
				return dataObject.TryCreateInstanceAs(type, out value);
			}

			// Past this point only value types are handled, so a reference type other than the
			// above always fails.
			if (!type.IsValueType) return false;

			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
			{
				// Nullable targets are converted as their underlying type; the boxed result is
				// what a nullable accepts.
				type = type.GetGenericArguments()[0];
			}

			switch (this.Type)
			{
				case DataValueType.Number:
				{
					// Integer targets truncate the stored double toward zero, so 2.9 becomes 2,
					// and the int cast can overflow silently for values outside the int range.
					if (type.IsIntType() && this.TryGetInt64(out long int64))
					{
						if (type == typeof(int)) { value = (int)int64; return true; }
						if (type == typeof(long)) { value = int64; return true; }
					}
					else if (type.IsFloatType() && this.TryGetDouble(out double dbl))
					{
						if (type == typeof(float)) { value = (float)dbl; return true; }
						if (type == typeof(double)) { value = dbl; return true; }
					}
					else
					{
						// Enum targets get the boxed int itself, not a value of the enum type.
						if (type.IsEnum && this.TryGetInt32(out int int32))
						{
							value = int32;
							return true;
						}
						if (type == typeof(TimeSpan) && this.TryGetDouble(out double secs))
						{
							// Numbers convert to TimeSpan as seconds, matching TryCreate, which
							// stores TimeSpan.TotalSeconds; for example 90 becomes one minute
							// thirty seconds.
							value = TimeSpan.FromSeconds(secs);
							return true;
						}
						if (type == typeof(Angle) && this.TryGetDouble(out double degrees))
						{
							// Numbers convert to Angle as degrees, matching TryCreate, which
							// stores Angle.Degrees.
							value = new Angle((float)degrees);
							return true;
						}
					}
					break;
				}
				case DataValueType.Boolean:
				{
					if (this.Value is bool v)
					{
						value = v;
						return true;
					}
					break;
				}
			}

			// Text is parsed by creating a default instance of the target and switching on its
			// runtime type, which works because every remaining target is a value type.
			if (this.Value is string str)
			{
				object target = Activator.CreateInstance(type)!;

				switch (target)
				{
					case Angle: { if (TryParse<Angle, Angle>(str, Angle.TryParse, out var val)) { value = val; return true; } break; }
					case Arrowhead: { if (TryParse<Arrowhead, Arrowhead>(str, Arrowhead.TryParse, out var val)) { value = val; return true; } break; }
					case Aspect: { if (TryParse<Aspect, Aspect>(str, Aspect.TryParse, out var val)) { value = val; return true; } break; }
					// Yes and no text is matched lower-cased before the standard true and false
					// parsing is tried.
					case bool:
					{
						string normalized = str.ToLower();
						if (normalized == StringExtensions.ToYesNo(true)) { value = true; return true; }
						if (normalized == StringExtensions.ToYesNo(false)) { value = false; return true; }

						if (TryParse<bool, bool>(str, bool.TryParse, out var val)) { value = val; return true; }
						break;
					}
					case Color: { if (TryParse<Color, Color>(str, Color.TryParse, out var val)) { value = val; return true; } break; }
					// DateTime text is read with the transcript date parser, not
					// DateTime.TryParse, so accepted formats follow that parser.
					case DateTime: { if (TryParse<DateTime, DateTime>(str, TranscriptToolkit.TryParseTranscriptDate, out var val)) { value = val; return true; } break; }
					case DateTimeRange: { if (TryParse<DateTimeRange, DateTimeRange>(str, DateTimeRange.TryParse, out var val)) { value = val; return true; } break; }
					case Enum:
					{
						try
						{
							// Enum.Parse is case sensitive here and throws on unknown names, which
							// is caught and counted as failure.
							value = Enum.Parse(type, str);
							return true;
						}
						catch { }
						break;
					}
					case Extent: { if (TryParse<Extent, Extent>(str, Extent.TryParse, out var val)) { value = val; return true; } break; }
					// float and double go through the numeric helper, which takes number styles
					// and a format provider, while the other parsers take the string alone.
					case double: { if (TryParseNumeric<double, double>(str, double.TryParse, out var val)) { value = val; return true; } break; }
					case float: { if (TryParseNumeric<float, float>(str, float.TryParse, out var val)) { value = val; return true; } break; }
					case int: { if (TryParse<int, int>(str, int.TryParse, out var val)) { value = val; return true; } break; }
					case long: { if (TryParse<long, long>(str, long.TryParse, out var val)) { value = val; return true; } break; }
					case MediaId: { if (TryParse<MediaId, MediaId>(str, MediaId.TryParse, out var val)) { value = val; return true; } break; }
					case PageLine: { if (TryParse<PageLine, PageLine>(str, PageLine.TryParse, out var val)) { value = val; return true; } break; }
					case PageLineRange: { if (TryParse<PageLineRange, PageLineRange>(str, PageLineRange.TryParse, out var val)) { value = val; return true; } break; }
					case Point: { if (TryParse<Point, Point>(str, Point.TryParse, out var val)) { value = val; return true; } break; }
					case Range: { if (TryParse<Range, Range>(str, Range.TryParse, out var val)) { value = val; return true; } break; }
					case Size: { if (TryParse<Size, Size>(str, Size.TryParse, out var val)) { value = val; return true; } break; }
					case Tag: { if (TryParse<Tag, Tag>(str, Tag.TryParse, out var val)) { value = val; return true; } break; }
					case Thickness: { if (TryParse<Thickness, Thickness>(str, Thickness.TryParse, out var val)) { value = val; return true; } break; }
					case TimeSpan: { if (TryParse<TimeSpan, TimeSpan>(str, TimeSpan.TryParse, out var val)) { value = val; return true; } break; }
					case TimeRange: { if (TryParse<TimeRange, TimeRange>(str, TimeRange.TryParse, out var val)) { value = val; return true; } break; }
					case Tolerance: { if (TryParse<Tolerance, Tolerance>(str, Tolerance.TryParse, out var val)) { value = val; return true; } break; }
					case Vector: { if (TryParse<Vector, Vector>(str, Vector.TryParse, out var val)) { value = val; return true; } break; }
				}
			}

			return false;
		}

		/// <summary>
		///   Attempts to create an instance of the specified type using the supplied data.
		/// </summary>
		/// <param name="source"> The data used to create the instance. </param>
		/// <param name="value"> The resulting value. </param>
		/// <returns> false if the instance could not be created. </returns>
		public static bool TryCreate(object? source, out DataValue value)
		{
			// The output is set to Empty before any check so that every false return leaves it as
			// Empty.
			value = Empty;
			if (source is null) return false;

			switch (source)
			{
				// Angles are stored as a number of degrees, which TryCreateElementInstance turns
				// back into an Angle.
				case Angle angle: { value = new DataValue(angle.Degrees, DataValueType.Number); break; }
				case DatabaseId databaseId: { value = new DataValue(databaseId.ToString(), DataValueType.String); break; }
				case MediaId mediaId: { value = new DataValue(mediaId.ToString(), DataValueType.String); break; }
				// An existing DataValue is passed through without being wrapped again.
				case DataValue dataValue: { value = dataValue; return true; }
				// The order of cases matters: IDataObject, byte arrays and strings must come
				// before IEnumerable, or strings and byte arrays would turn into arrays of
				// elements.
				case IDataObject dataObject: { value = new DataValue(dataObject, DataValueType.Object); break; }
				case byte[] bytes: { value = new DataValue(bytes); break; }
				case string str: { value = new DataValue(str, DataValueType.String); break; }
				// ISerializable comes before IEnumerable so that serializable collections are kept
				// as objects and not split into elements.
				case ISerializable serializable: { value = new DataValue(serializable.ToDataObject(), DataValueType.Object); break; }
				case IEnumerable enumerable:
				{
					var values = new List<DataValue>();
					foreach (object? item in enumerable)
					{
						// Each item is converted recursively, and one item that cannot be
						// converted fails the whole sequence.
						if (!TryCreate(item, out var elementValue)) return false;
						values.Add(elementValue);
					}
					value = new DataValue(values.ToArray());
					break;
				}
				case bool boolean: { value = new DataValue(boolean); break; }
				case float: { value = new DataValue(source, DataValueType.Number); break; }
				case double: { value = new DataValue(source, DataValueType.Number); break; }
				case int: { value = new DataValue(source, DataValueType.Number); break; }
				case long: { value = new DataValue(source, DataValueType.Number); break; }
				// TimeSpan is stored as total seconds, which TryCreateElementInstance turns back
				// with TimeSpan.FromSeconds.
				case TimeSpan timeSpan: { value = new DataValue(timeSpan.TotalSeconds); break; }
				// DateTime and DateTimeRange are stored as ISO 8601 text, so they read back as
				// strings that need parsing.
				case DateTime dateTime: { value = new DataValue(Serialize(dateTime)); break; }
				case DateTimeRange dateTimeRange: { value = new DataValue(Serialize(dateTimeRange)); break; }
				case Arrowhead:
				case Aspect:
				case Color:
				case Enum:
				case Extent:
				case PageLine:
				case PageLineRange:
				case Point:
				case Range:
				case Size:
				case Tag:
				case Thickness:
				case TimeRange:
				case Tolerance:
				case Vector:
					// These types are stored through their ToString text and read back by the
					// matching TryParse in TryCreateElementInstance, so the two have to agree on
					// one format.
					value = new DataValue(source.ToString()); break;
				default:
				{
					// An unsupported source type is reported through Guard; if that call returns,
					// the result is still Empty and false.
					Guard.ThrowUnexpected(nameof(TryCreate));
					value = Empty;
					return false;
				}
			}

			return true;
		}
		#endregion

		#region Methods: Serialization
		/// <summary>
		///   Serializes the specified value.
		/// </summary>
		/// <param name="value"> The value to serialize. </param>
		/// <returns> The result. </returns>
		public static string Serialize(DateTime value)
		{
			return TimeExtensions.ToIso8601(value);
		}

		/// <summary>
		///   Serializes the specified value.
		/// </summary>
		/// <param name="value"> The value to serialize. </param>
		/// <returns> The result. </returns>
		public static string Serialize(DateTimeRange value)
		{
			return $"{TimeExtensions.ToIso8601(value.Begin)}, {TimeExtensions.ToIso8601(value.End)}";
		}

		/// <summary>
		///   Serializes the specified value.
		/// </summary>
		/// <param name="value"> The value to serialize. </param>
		/// <returns> The result. </returns>
		public static string Serialize(float value, int decimalPlaces = 3)
		{
			string format = "0";
			// Hash placeholders drop trailing zeros; with 3 places, 2.50 gives "2.5" and 2.0 gives
			// "2". Zero or fewer places give a rounded whole number.
			if (decimalPlaces > 0) format += $".{new string('#', decimalPlaces)}";
			return value.ToStringInvariant(format);
		}

		/// <summary>
		///   Serializes the specified value.
		/// </summary>
		/// <param name="value"> The value to serialize. </param>
		/// <returns> The result. </returns>
		public static string Serialize(double value, int decimalPlaces = 3)
		{
			string format = "0";
			if (decimalPlaces > 0) format += $".{new string('#', decimalPlaces)}";
			return value.ToStringInvariant(format);
		}

		/// <summary>
		///   Serializes the specified value.
		/// </summary>
		/// <param name="value"> The value to serialize. </param>
		/// <returns> The result. </returns>
		public static string Serialize(string value)
		{
			// Only backslashes are doubled, so "a\b" becomes "a\\b"; no other character is
			// escaped.
			return value.Replace(@"\", @"\\");
		}

		/// <summary>
		///   Serializes the specified value.
		/// </summary>
		/// <param name="value"> The value to serialize. </param>
		/// <returns> The result. </returns>
		public static string Serialize(ByteSize value)
		{
			// The byte count is cast to long, which drops any fraction, and is written with the
			// current culture.
			return ((long)value.Bytes).ToString();
		}

		/// <summary>
		///   Serializes the specified value.
		/// </summary>
		/// <param name="value"> The value to serialize. </param>
		/// <returns> The result. </returns>
		public static string Serialize(int value)
		{
			return value.ToStringInvariant();
		}

		/// <summary>
		///   Serializes the specified value.
		/// </summary>
		/// <param name="value"> The value to serialize. </param>
		/// <returns> The result. </returns>
		public static string Serialize(Point value)
		{
			return $"{value.X.ToStringInvariant("0.###")}, {value.Y.ToStringInvariant("0.###")}";
		}

		/// <summary>
		///   Serializes the specified value.
		/// </summary>
		/// <param name="value"> The value to serialize. </param>
		/// <returns> The result. </returns>
		public static string Serialize(TimeRange value)
		{
			// The hh part of this format holds hours only, so days in a span are not written.
			return $"{value.Begin:hh\\:mm\\:ss\\.fff}, {value.End:hh\\:mm\\:ss\\.fff}";
		}

		/// <summary>
		///   Serializes the specified value.
		/// </summary>
		/// <param name="value"> The value to serialize. </param>
		/// <returns> The result. </returns>
		public static string Serialize(TimeSpan value)
		{
			return value.TotalSeconds.ToStringInvariant("0.###");
		}

		/// <summary>
		///   Serializes the specified value.
		/// </summary>
		/// <param name="value"> The value to serialize. </param>
		/// <returns> The result. </returns>
		public static string Serialize(PageLineRange value)
		{
			return $"{value.Begin}-{value.End}";
		}

		/// <summary>
		///   Serializes the specified values.
		/// </summary>
		/// <param name="values"> The values to serialize. </param>
		/// <returns> The result. </returns>
		public static string? Serialize(IEnumerable<float>? values, int decimalPrecision = 4)
		{
			if (values is not null)
				return string.Join(",", values.Select(i => Serialize(i, decimalPrecision)));
			return null;
		}

		/// <summary>
		///   Serializes the specified values.
		/// </summary>
		/// <param name="values"> The values to serialize. </param>
		/// <returns> The result. </returns>
		public static string? Serialize(IEnumerable<double>? values, int decimalPrecision = 4)
		{
			if (values is not null)
				return string.Join(",", values.Select(i => Serialize(i, decimalPrecision)));
			return null;
		}

		/// <summary>
		///   Serializes the specified values.
		/// </summary>
		/// <param name="values"> The values to serialize. </param>
		/// <returns> The result. </returns>
		public static string? Serialize(IEnumerable<int>? values)
		{
			if (values is not null)
				return string.Join(",", values.Select(i => Serialize(i)));
			return null;
		}
		#endregion

		#region Methods: Deserialization
		/// <summary>
		///   Attempts to deserialize the specified string value.
		/// </summary>
		/// <param name="str"> The string to deserialize. </param>
		/// <param name="value"> The resulting value. </param>
		/// <returns> false if the value could not be deserialized. </returns>
		public static bool TryDeserialize(string? str, out double value)
			=> TryDeserialize<double>(str, out value);

		/// <summary>
		///   Attempts to deserialize the specified string value.
		/// </summary>
		/// <param name="str"> The string to deserialize. </param>
		/// <param name="value"> The resulting value. </param>
		/// <returns> false if the value could not be deserialized. </returns>
		public static bool TryDeserialize(string? str, out Point value)
			=> TryDeserialize<Point>(str, out value);

		/// <summary>
		///   Attempts to deserialize the specified string value.
		/// </summary>
		/// <param name="str"> The string to deserialize. </param>
		/// <param name="value"> The resulting value. </param>
		/// <returns> false if the value could not be deserialized. </returns>
		public static bool TryDeserialize(string? str, out TimeSpan value)
			=> TryDeserialize<TimeSpan>(str, out value);

		/// <summary>
		///   Attempts to deserialize the specified string value.
		/// </summary>
		/// <param name="str"> The string to deserialize. </param>
		/// <param name="value"> The resulting value. </param>
		/// <returns> false if the value could not be deserialized. </returns>
		public static bool TryDeserialize(string? str, out TimeRange value)
			=> TryDeserialize<TimeRange>(str, out value);

		/// <summary>
		///   Attempts to deserialize the specified string value.
		/// </summary>
		/// <param name="str"> The string to deserialize. </param>
		/// <param name="value"> The resulting value. </param>
		/// <returns> false if the value could not be deserialized. </returns>
		public static bool TryDeserializeEach(string? str, out IReadOnlyArray<float> value)
		{
			if (TryDeserializeEach<double>(str, out var doubles))
			{
				// The values are parsed as double and then cast to float, which can lose
				// precision.
				value = doubles.Select(d => (float)d).ToReadOnly();
				return true;
			}
			value = ReadOnlyArray<float>.Empty;
			return false;
		}

		/// <summary>
		///   Attempts to deserialize the specified string value.
		/// </summary>
		/// <param name="str"> The string to deserialize. </param>
		/// <param name="value"> The resulting value. </param>
		/// <returns> false if the value could not be deserialized. </returns>
		public static bool TryDeserializeEach(string? str, out IReadOnlyArray<double> value)
			=> TryDeserializeEach<double>(str, out value);

		/// <summary>
		///   Attempts to deserialize the specified string value.
		/// </summary>
		/// <param name="str"> The string to deserialize. </param>
		/// <param name="value"> The resulting value. </param>
		/// <returns> false if the value could not be deserialized. </returns>
		public static bool TryDeserializeEach(string? str, out IReadOnlyArray<TimeSpan> value)
			=> TryDeserializeEach<TimeSpan>(str, out value);

		/// <summary>
		///   Attempts to deserialize the specified string value.
		/// </summary>
		/// <param name="str"> The string to deserialize. </param>
		/// <param name="value"> The resulting value. </param>
		/// <returns> false if the value could not be deserialized. </returns>
		private static bool TryDeserializeEach<T>(string? str, out IReadOnlyArray<T> value)
			where T : struct
		{
			value = ReadOnlyArray<T>.Empty;
			if (str is null) return false;

			// Splitting on commas means an empty string gives one empty item, and whether that
			// parses decides the result; any item that fails fails the whole list.
			string[] strs = str.Split(',');
			var values = new T[strs.Length];
			for (int i = 0; i < strs.Length; i++)
			{
				var s = strs[i];
				if (!TryDeserialize<T>(s, out var v)) return false;
				values[i] = v;
			}
			value = values.AsReadOnlyArray();
			return true;
		}

		/// <summary>
		///   Reads text as the inverse of <see cref="Serialize(double, int)"/> and its siblings:
		///   invariant numbers, seconds for a time span, "x, y" for a point.
		/// </summary>
		private static bool TryDeserialize<T>(string? str, out T value)
			where T : struct
		{
			object? result = null;
			if (str is not null)
			{
				if (typeof(T) == typeof(double) && double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
					result = number;
				else if (typeof(T) == typeof(TimeSpan) && double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
					result = TimeSpan.FromSeconds(seconds);
				else if (typeof(T) == typeof(Point) && Point.TryParse(str, out var point))
					result = point;
				else if (typeof(T) == typeof(TimeRange) && TimeRange.TryParse(str, out var range))
					result = range;
			}

			value = result is T t ? t : default;
			return result is T;
		}

		/// <summary>
		///   Runs a type's own parser on the text.
		/// </summary>
		private static bool TryParse<TValue, TResult>(string input, TryParseDelegate<TValue> parse, out TResult? result)
			where TValue : TResult
		{
			if (parse(input, out var value) && value is not null)
			{
				result = value;
				return true;
			}

			result = default;
			return false;
		}

		/// <summary>
		///   Runs a number parser on the text, reading it the way numbers are written here:
		///   invariant culture, with a decimal point and optional thousands separators.
		/// </summary>
		private static bool TryParseNumeric<TValue, TResult>(string input, TryParseNumericDelegate<TValue> parse, out TResult? result)
			where TValue : TResult
		{
			if (parse(input, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value))
			{
				result = value;
				return true;
			}

			result = default;
			return false;
		}
		#endregion

		#region Properties
		/// <summary>
		///   Gets the empty <see cref="DataValue"/> instance.
		/// </summary>
		public static DataValue Empty { get; } = new();

		/// <summary>
		///   Gets a value indicating whether or not this <see cref="DataValue"/> is empty.
		/// </summary>
		public bool IsEmpty { get => this.Type == DataValueType.None || this.Value is null; }

		/// <summary>
		///   Gets the value wrapped by this <see cref="DataValue"/>;
		/// </summary>
		public object? Value { get;  }

		/// <summary>
		///   Gets the value type for this <see cref="DataValue"/>.
		/// </summary>
		public DataValueType Type { get; }

		/// <summary>
		///   Gets the value as an object.
		/// </summary>
		/// <param name="obj"> The value. </param>
		/// <returns> true if the value was retrieved; otherwise, false. </returns>
		public bool TryGetObject(out IDataObject? obj)
		{
			obj = this.Value as IDataObject;
			return !this.IsEmpty
				&& this.Type == DataValueType.Object
				&& obj is not null;
		}

		/// <summary>
		///   Gets the value as an array.
		/// </summary>
		/// <param name="array"> The value. </param>
		/// <returns> true if the value was retrieved; otherwise, false. </returns>
		public bool TryGetArray(out DataValue[]? array)
		{
			array = this.Value as DataValue[];
			return !this.IsEmpty
				&& this.Type == DataValueType.Array
				&& array is not null;
		}

		/// <summary>
		///   Gets the value as an array.
		/// </summary>
		/// <param name="array"> The value. </param>
		/// <returns> true if the value was retrieved; otherwise, false. </returns>
		public bool TryGetBytes(out byte[]? array)
		{
			array = this.Value as byte[];
			return !this.IsEmpty
				&& this.Type == DataValueType.Bytes
				&& array is not null;
		}

		/// <summary>
		///   Gets the value as a 32-bit integer.
		/// </summary>
		/// <param name="number"> The 32-bit integer. </param>
		/// <returns> true if the value was retrieved; otherwise, false. </returns>
		public bool TryGetInt32(out int number)
		{
			// The fraction is truncated and the cast is unchecked, so doubles outside the int
			// range give an undefined int.
			if (this.TryGetDouble(out double d))
			{
				number = (int)d;
				return true;
			}
			number = 0;
			return false;
		}

		/// <summary>
		///   Gets the value as a 64-bit integer.
		/// </summary>
		/// <param name="number"> The 64-bit integer. </param>
		/// <returns> true if the value was retrieved; otherwise, false. </returns>
		public bool TryGetInt64(out long number)
		{
			if (this.TryGetDouble(out double d))
			{
				number = (long)d;
				return true;
			}
			number = 0;
			return false;
		}

		/// <summary>
		///   Gets the value as a 32-bit floating-point value.
		/// </summary>
		/// <param name="number"> The 32-bit floating-point value. </param>
		/// <returns> true if the value was retrieved; otherwise, false. </returns>
		public bool TryGetSingle(out float number)
		{
			if (this.TryGetDouble(out double d))
			{
				number = (float)d;
				return true;
			}
			number = 0;
			return false;
		}

		/// <summary>
		///   Gets the value as a 64-bit floating point value.
		/// </summary>
		/// <param name="number"> The 64-bit floating point value. </param>
		/// <returns> true if the value was retrieved; otherwise, false. </returns>
		public bool TryGetDouble(out double number)
		{
			number = 0;
			if (!this.IsEmpty && this.Type == DataValueType.Number)
			{
				// Only double, float, long and int are read; a Number holding any other boxed type
				// fails.
				switch (this.Value)
				{
					case double: { number = (double)this.Value; return true; }
					case float:  { number = (float)this.Value;  return true; }
					case long:   { number = (long)this.Value;   return true; }
					case int:    { number = (int)this.Value;    return true; }
				}
			}
			return false;
		}

		/// <summary>
		///   Gets the value as a string.
		/// </summary>
		/// <param name="str"> The value. </param>
		/// <returns> true if the value was retrieved; otherwise, false. </returns>
		public bool TryGetString(out string? str)
		{
			if (!this.IsEmpty && this.Type == DataValueType.String)
			{
				if (this.Value is string value)
				{
					str = value;
					return true;
				}
			}
			// On failure the output is the empty string, not null.
			str = string.Empty;
			return false;
		}

		/// <summary>
		///   Gets the value as a boolean.
		/// </summary>
		/// <param name="boolean"> The value. </param>
		/// <returns> true if the value was retrieved; otherwise, false. </returns>
		public bool TryGetBoolean(out bool boolean)
		{
			// On failure the output is false.
			boolean = this.Value is bool value && value;
			return !this.IsEmpty
				&& this.Type == DataValueType.Boolean
				&& this.Value is bool;
		}
		#endregion

		#region Types
		private delegate bool TryParseDelegate<TValue>(string input, out TValue? value);
		private delegate bool TryParseNumericDelegate<TValue>(string input, NumberStyles s, IFormatProvider f, out TValue value);
		#endregion
	}
}
