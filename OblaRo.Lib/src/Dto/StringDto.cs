/*
 * Wraps a string so XML can tell an absent value from a present one, including a present empty
 * string. Equality, the string comparison operators and TryGetValue treat an absent DTO the same
 * as a null reference. Escape and TryGetValue turn a lone tab into the two characters backslash
 * and t, and back again.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Dto
{
    public class StringDto : IXmlSerializable
    {
        private string _value;

        public StringDto()
        {
            HasValue = false;
        }

        public StringDto(string value)
        {
            _value = value;
            HasValue = true;
        }

        /// <summary>
        /// A plain string is wrapped before comparing, so comparing with "abc" compares the two
        /// values.
        /// </summary>
        public override bool Equals(object other) =>
            Equals(other as StringDto ?? Dto.Create(other as string), this);

        public override int GetHashCode() =>
            HasValue ? _value.GetHashCode() : 0;

        public override string ToString() =>
            HasValue ? _value.ToString() : "";

        public XmlSchema GetSchema() => null;

        public void ReadXml(XmlReader reader) =>
            HasValue = reader.TryRead(out _value);

        public void WriteXml(XmlWriter writer)
        {
            // An absent value writes nothing, which leaves the enclosing element empty.
            if (HasValue)
                writer.Write(Value);
        }

        public static string Escape(string v) => v == "\t" ? "\\t" : v;

        /// <summary>
        /// Absent DTOs become null first, so an absent DTO equals a null reference or another
        /// absent DTO. Two present DTOs compare by ordinal string equality.
        /// </summary>
        public static bool Equals(StringDto x, StringDto y)
        {
            if (x?.HasValue == false)
                x = null;

            if (y?.HasValue == false)
                y = null;

            if (x is null && y is null)
                return true;

            if (x is null || y is null)
                return false;

            return x.Value == y.Value;
        }

        public static bool operator ==(string x, StringDto y) => Equals(Dto.Create(x), y);
        public static bool operator !=(string x, StringDto y) => !Equals(Dto.Create(x), y);

        public static bool operator ==(StringDto x, string y) => Equals(x, Dto.Create(y));
        public static bool operator !=(StringDto x, string y) => !Equals(x, Dto.Create(y));

        public bool IsNull => !HasValue;
        public bool HasValue { get; private set; }

        public string Value
        {
            // Reading an absent value calls Guard.Throw with an InvalidOperationException, so
            // check HasValue or use TryGetValue first.
            get
            {
                if (!HasValue)
                    Guard.Throw(new InvalidOperationException());

                return _value;
            }
        }
    }

    public static class StringDtoExtensions
    {
        public static bool TryGetValue(this StringDto dto, out string value)
        {
            if (dto == null || !dto.HasValue)
            {
                value = String.Empty;
                return false;
            }

            value = dto.Value;

            // Undoes Escape and ignores case, so a stored backslash-t or backslash-T comes back as
            // a real tab.
            if (value.Equals("\\t", StringComparison.OrdinalIgnoreCase))
                value = "\t";

            return true;
        }

        /// <summary>
        /// Returns false with an empty result for a null array and true for an empty array.
        /// Otherwise it returns true only when at least one item has a value. Absent items are
        /// dropped, so [absent, "a"] yields ["a"] and true, and [absent] yields false.
        /// </summary>
        public static bool TryGetValues(this StringDto[] items, out Collections.IReadOnlyArray<string> values)
        {
            values = Collections.ReadOnlyArray<string>.Empty;

            if (items == null)
                return false;

            if (items.Length == 0)
                return true;

            var list = new System.Collections.Generic.List<string>(items.Length);

            foreach (var dto in items)
            {
                if (TryGetValue(dto, out var v))
                    list.Add(v);
            }

            values = list.AsReadOnlyArray();
            return values.Count > 0;
        }
    }
}
