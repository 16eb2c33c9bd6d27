/*
 * Wraps a named value for XML through custom serialization, and provides factories that convert
 * options to these wrappers and back. Writing emits an optional Name attribute followed by the
 * value. Reading mirrors this, and when the value type is itself a transfer object it steps into
 * and out of an extra wrapper element. TryCreate and TryCreateEach rebuild options and drop any
 * that yield no value.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
	[Serializable]
	public class OptionDto<TValue> : DataTransferObject, IXmlSerializable where TValue : class
	{
		public OptionDto()
		{
		}

		public OptionDto(TValue val) : this(null, val)
		{
		}

		public OptionDto(string name, TValue val)
		{
			Name = name;
			Value = val;
		}

		#region IXmlSerializable

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			Name = reader.GetAttribute("Name");

			// The element name is saved before reading moves on, so the matching outer end tag can
			// be recognised later.
			var elementName = reader.Name;

			var isDataTransferObject = typeof(DataTransferObject).IsAssignableFrom(typeof(TValue));
			if (isDataTransferObject)
			{
				// For transfer-object values, the reader moves past the outer start tag so that
				// TryRead sees the value's own element.
				reader.ReadStartElement();
			}

			if (reader.TryRead<TValue>(out var value))
			{
				Value = value;
			}

			if (isDataTransferObject)
			{
				reader.ReadEndElement();

				// Whitespace between the inner and outer end tags is skipped. The outer end tag is
				// then consumed only if the reader sits on a node with the saved name.
				while (reader.NodeType == XmlNodeType.Whitespace)
				{
					reader.Read();
				}

				if (reader.Name == elementName)
				{
					reader.ReadEndElement();
				}
			}
		}

		public void WriteXml(XmlWriter writer)
		{
			// Blank names are omitted, so an option read back without the attribute gets a null
			// Name.
			if (!string.IsNullOrWhiteSpace(Name))
			{
				writer.WriteAttributeString("Name", Name);
			}

			writer.Write(Value);
		}

		#endregion

		public string Name { get; set; }
		public TValue Value { get; set; }
	}

	public static class OptionDto
	{
		public static OptionDto<TValue> Create<TValue>(Option<TValue> option) where TValue : class
		{
			return Create(option.Name, option.Value);
		}

		public static OptionDto<TValue> Create<TValue>(TValue val) where TValue : class
		{
			return new OptionDto<TValue>(val);
		}

		public static OptionDto<TValue> Create<TValue>(string name, TValue val) where TValue : class
		{
			return new OptionDto<TValue>(name, val);
		}

		public static OptionDto<TValue>[] CreateEach<TValue>(IReadOnlyArray<TValue> values) where TValue : class
		{
			// A null array gives an empty result. Every wrapper made here has a null name.
			return values?.SelectToArray(c => Create(c)) ?? Array.Empty<OptionDto<TValue>>();
		}

		public static OptionDto<TValue>[] CreateEach<TValue>(Options<TValue> options) where TValue : class
		{
			return options?.GetOptions().SelectToArray(c => Create(c.Name, c.Value)) ?? Array.Empty<OptionDto<TValue>>();
		}

		public static OptionDto<TValueDto>[] CreateEach<TValue, TValueDto>(Options<TValue> options, Func<TValue, TValueDto> factory)
			where TValue : class
			where TValueDto : class
		{
			// Unlike the overload above, this overload takes only the non-default options and
			// converts each value through factory.
			return options?.GetNonDefaultOptions().SelectToArray(c => Create(c.Name, factory(c.Value))) ?? Array.Empty<OptionDto<TValueDto>>();
		}

		public static bool TryCreateEach<TValueDto, TValueCreated>(
			this OptionDto<TValueDto>[] options, out IReadOnlyArray<Option<TValueCreated>> instances,
			Action<TValueCreated> valueSetter = null, Func<TValueCreated, bool> isSelectedGetter = null)
			where TValueDto : class
			where TValueCreated : class
		{
			if (options == null)
			{
				instances = ReadOnlyArray<Option<TValueCreated>>.Empty;
				return false;
			}

			var list = new List<Option<TValueCreated>>();

			foreach (var o in options)
			{
				if (o.TryCreate(out var m, valueSetter, isSelectedGetter))
				{
					list.Add(m);
				}
			}

			// This also returns false when every entry failed, so a non-empty input with no usable
			// values still yields the empty array.
			if (list.Count == 0)
			{
				instances = ReadOnlyArray<Option<TValueCreated>>.Empty;
				return false;
			}

			instances = list.AsReadOnlyArray();
			return true;
		}

		/// <summary>
		/// The option with the stored name and value; a value that is a transfer object is created
		/// first. False when there is no value, or it is not of the wanted type.
		/// </summary>
		public static bool TryCreate<TValueDto, TValueCreated>(
			this OptionDto<TValueDto> option, out Option<TValueCreated> instance,
			Action<TValueCreated> valueSetter = null, Func<TValueCreated, bool> isSelectedGetter = null)
			where TValueDto : class
			where TValueCreated : class
		{
			// The first arm takes precedence, so a value already of the wanted type is never
			// re-created. A null option also ends here and returns false.
			var value = option?.Value switch
			{
				TValueCreated created => created,
				ICanCreate<TValueCreated> dto => dto.Create(),
				_ => null
			};

			instance = value == null ? null : new Option<TValueCreated>(option.Name, value, valueSetter, isSelectedGetter);
			return instance != null;
		}

		public static bool TryCreateEach<TValue>(
			this OptionDto<TValue>[] options, out IReadOnlyArray<Option<TValue>> instances,
			Action<TValue> valueSetter = null, Func<TValue, bool> isSelectedGetter = null)
			where TValue : class
		{
			// The types are the same, so each non-null value passes through unchanged.
			return TryCreateEach<TValue, TValue>(options, out instances, valueSetter, isSelectedGetter);
		}
	}
}
