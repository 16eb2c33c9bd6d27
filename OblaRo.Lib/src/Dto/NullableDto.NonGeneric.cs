/*
 * Holds a string that may be absent, and adds helpers that read values out of single items and
 * arrays. A default instance has HasValue false; only the constructor or ReadXml sets it true. A
 * single tab has its own encoding: Escape turns a lone tab into a backslash-t pair, and the string
 * TryGetValue turns that pair back into a tab.
 */
using OblaRo;
using OblaRo.Collections;
using OblaRo.Extensions;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
    public struct NullableDto : IXmlSerializable
    {
        public NullableDto(string value)
        {
            _value = value;
            HasValue = true;
        }

        /// <summary>
        /// string.Equals(object) is true only for a string with the same content, so another
        /// NullableDto never compares equal. An absent value equals only null.
        /// </summary>
        public override bool Equals(object other)
        {
            if (HasValue)
            {
                return other != null && _value.Equals(other);
            }
            else
            {
                return other == null;
            }
        }

        /// <summary>
        /// Absent values hash to 0, which keeps the hash consistent with Equals, where absent
        /// matches only null.
        /// </summary>
        public override int GetHashCode()
        {
            if (HasValue)
            {
                return _value.GetHashCode();
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Absent and empty values both print as "", so ToString can't tell them apart.
        /// </summary>
        public override string ToString()
        {
            if (HasValue)
            {
                return _value.ToString();
            }
            else
            {
                return "";
            }
        }
        
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// HasValue follows the reader's success result, and _value is assigned through the out
        /// argument either way.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            HasValue = reader.TryReadObject(out _value);
        }

        /// <summary>
        /// An absent value writes nothing, so the element is left empty.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            if(HasValue)
            {
                writer.Write(Value);
            }
        }

        /// <summary>
        /// Only the exact one-character tab string is changed; "a\tb" comes back unchanged.
        /// </summary>
        public static string Escape(string v)
        {
            if(v == "\t")
            {
                return "\\t";
            }

            return v;
        }

        public static NullableDto<T> Create<T>(T value)
        where T : struct
        {
            return new NullableDto<T>(value);
        }

        /// <summary>
        /// A null input maps to default, which is absent.
        /// </summary>
        public static NullableDto<T> Create<T>(T? value)
        where T : struct
        {
            if(!value.HasValue)
            {
                return default;
            }

            return Create(value.Value);
        }

        /// <summary>
        /// A null string gives the absent default instead of a present value.
        /// </summary>
        public static NullableDto Create(string value)
        {
            if(value == null)
            {
                return default;
            }

            return new NullableDto(value);
        }

        /// <summary>
        /// Compares against the TryGetValue result, which is unescaped. So "\t" == a dto holding
        /// "\\t" is true, and null equals only an absent dto.
        /// </summary>
        public static bool operator ==(string x, NullableDto y)
        {
            return (x == null && !y.HasValue) ||
                (y.TryGetValue(out var v) && x == v);
        }

        public static bool operator !=(string x, NullableDto y)
        {
            return !(x == y);
        }

        public static bool operator ==(NullableDto x, string y)
        {
            return y == x;
        }

        public static bool operator !=(NullableDto x, string y)
        {
            return y != x;
        }
        public bool HasValue { get; private set; }

        /// <summary>
        /// Throws through Guard when absent. Returns the raw stored string without the tab
        /// unescaping that TryGetValue applies.
        /// </summary>
        public readonly string Value
        {
            get
            {
                if (!HasValue)
                {
                    Guard.Throw(new InvalidOperationException());
                }

                return _value;
            }
        }

        private string _value;
    }

    public static class NullableDtoExtensions
    {
        public static bool TryGetValue<T>(this NullableDto<T> dto, out T value)
        where T : struct
        {
            if(!dto.HasValue)
            {
                value = default;
                return false;
            }

            value = dto.Value;

            return true;
        }

        /// <summary>
        /// A null array gives false, and an empty array gives true, both with an empty result.
        /// Otherwise absent items are skipped: [absent, 5] yields [5] and true, while [absent]
        /// yields empty and false.
        /// </summary>
        public static bool TryGetValues<T>(this NullableDto<T>[] items, out IReadOnlyArray<T> values)
        where T : struct
        {
            values = ReadOnlyArray<T>.Empty;

            if (items == null)
            {
                return false;
            }

            if (items.Length == 0)
            {
                return true;
            }

            var list = new List<T>(items.Length);

            foreach (var item in items)
            {
                if (item.TryGetValue(out var value))
                {
                    list.Add(value);
                }
            }

            values = list.AsReadOnlyArray();

            return values.Count > 0;
        }

        /// <summary>
        /// The comparison ignores case, so "\\T" also becomes a tab. An absent value yields
        /// string.Empty with false.
        /// </summary>
        public static bool TryGetValue(this NullableDto dto, out string value)
        {
            if(!dto.HasValue)
            {
                value = string.Empty;
                return false;
            }

            value = dto.Value;

            if (value.Equals("\\t", StringComparison.OrdinalIgnoreCase))
            {
                value = "\t";
            }

            return true;
        }

        /// <summary>
        /// Follows the same null, empty and skip rules as the generic TryGetValues, and unescapes
        /// each value through TryGetValue.
        /// </summary>
        public static bool TryGetValues(this NullableDto[] items, out IReadOnlyArray<string> values)
        {
            values = ReadOnlyArray<string>.Empty;

            if(items == null)
            {
                return false;
            }

            if(items.Length == 0)
            {
                return true;
            }

            var list = new List<string>(items.Length);

            foreach(var item in items)
            {
                if(item.TryGetValue(out var value))
                {
                    list.Add(value);
                }
            }

            values = list.AsReadOnlyArray();

            return values.Count > 0;
        }
    }
}
