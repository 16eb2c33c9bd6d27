/*
 * Static factory overloads that turn model values into serializable wrappers. Nearly all of them
 * return null for null input, so absent values are left out of the XML. The string and bool
 * overloads can also drop empty or false values on request.
 */
using System.Collections.Generic;
using System.Linq;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Dto
{
    public abstract class Dto
    {
        public static TranscriptSyncInfoDto Create(TranscriptSyncInfo value)
        {
            if (value == null)
            {
                return null;
            }

            return new(value);
        }

        public static TranscriptSyncInfoDto[] CreateEach(IReadOnlyList<TranscriptSyncInfo> values)
        {
            if (values == null)
            {
                return null;
            }

            // Create returns null only for null items, and WhereNotNull removes those. For
            // example, three entries with one null give an array of two.
            var transferObjects = values.Select(Dto.Create).WhereNotNull();
            return transferObjects.ToArray();
        }

        public static DrawingDto Create(CanvasDrawing value)
        {
            if (value == null)
            {
                return null;
            }

            return new(value);
        }

        public static BrushDto Create(Brush value)
        {
            if (value == null)
            {
                return null;
            }

            return new(value);
        }

        /// <summary>
        /// With the flag set, "  " gives null. Without it, only null does, and whitespace is
        /// wrapped as is.
        /// </summary>
        public static StringDto Create(string value, bool returnNullIfEmptyOrWhitespace = false)
        {
            if (returnNullIfEmptyOrWhitespace && string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            if (value == null)
            {
                return null;
            }

            return new(value);
        }

        public static ValueDto<bool> Create(bool value, bool returnNullIfFalse = false)
        {
            // False becomes null only when returnNullIfFalse is set. True is always wrapped.
            if (!returnNullIfFalse || value)
            {
                return new(value);
            }

            return null;
        }

        /// <summary>
        /// Always wraps the value, even a default such as 0.
        /// </summary>
        public static ValueDto<T> Create<T>(T value) where T : struct
        {
            return new(value);
        }

        public static ValueDto<T>[] CreateEach<T>(IReadOnlyList<T> values) where T : struct
        {
            if (values == null)
            {
                return null;
            }

            // Every element is wrapped, and no null filtering is needed since the elements are
            // non-nullable structs.
            return values.Select(Create).ToArray();
        }

        /// <summary>
        /// A nullable with no value gives a null wrapper, so the setting is omitted from the
        /// output.
        /// </summary>
        public static ValueDto<T> Create<T>(T? value) where T : struct
        {
            if (value == null)
            {
                return null;
            }

            return new(value.Value);
        }
    }
}
