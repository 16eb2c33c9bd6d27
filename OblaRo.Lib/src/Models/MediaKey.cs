/*
 * Identifies a media item by a database id string and a media id, built either from those strings
 * or from a record's DatabaseId and Barcode.
 */
using System;
using System.Linq;

namespace OblaRo.Models
{
    public struct MediaKey
    {
        public MediaKey(IMediaRecord record) : this(record.DatabaseId.ToString(), record.Barcode)
        {
		}

        public MediaKey(string databaseId, string mediaId)
        {
            DatabaseId = databaseId;
			MediaId = mediaId;
        }

        public bool IsEmpty => DatabaseId == null && MediaId == null;

        /// <summary>
        /// Parses the last dot-separated part of DatabaseId, so "a.42" gives 42. A non-numeric
        /// part, a null id or an empty key gives 0.
        /// </summary>
        public int AutoId => !IsEmpty && int.TryParse(DatabaseId?.Split('.').LastOrDefault() ?? "", out var a) ? a : 0;

        public string DatabaseId { get; }

        public string MediaId { get; }
    }
}
