using OblaRo.Extensions;
using OblaRo.Settings;
using System.Threading;

namespace OblaRo.Models
{
	public static class Record
	{
		#region Private / Internal Fields

		/// <summary>
		/// Starts at zero and is only decremented, so issued keys are -1, -2 and so on.
		/// </summary>
		private static int _phantomPrimaryKey = 0;

		#endregion

		#region Public Extension / Static Methods

		public static ICaseRecord GetAttachmentOrSelf(this ICaseRecord r, bool recursive = false)
			=> (ICaseRecord)GetAttachmentOrSelf((IRecord)r, recursive);

		/// <summary>
		/// Without recursion only one attachment level is followed, so a record whose attachment
		/// has its own attachment returns the middle record.
		/// </summary>
		public static IRecord GetAttachmentOrSelf(this IRecord r, bool recursive = false)
		{
			var attachment = (r as IRecordWithAttachment)?.Attachment;
			if (recursive && attachment is not null)
				return GetAttachmentOrSelf(attachment, recursive);

			return attachment ?? r;
		}

		/// <summary>
		/// The record itself when it is media of that level (L1, L2 or L3), else its nearest
		/// ancestor of that level; null when there is none (or its parents are not loaded).
		/// </summary>
		public static IL1Media? FindL1Media(this IRecord r) => FindSelfOrAncestor<IL1Media>(r);

		public static IL2Media? FindL2Media(this IRecord r) => FindSelfOrAncestor<IL2Media>(r);

		public static IL3Media? FindL3Media(this IRecord r) => FindSelfOrAncestor<IL3Media>(r);

		private static T? FindSelfOrAncestor<T>(IRecord r) where T : class
			=> r as T ?? r?.FindAncestors<T>().FirstOrDefault();

		/// <summary>
		/// Interlocked keeps concurrent callers from receiving the same negative key.
		/// </summary>
		public static int GetNextPhantomPrimaryKey()
			=> Interlocked.Decrement(ref _phantomPrimaryKey);

		#endregion

		#region Public Extension / Static Methods

		public static string GetLabel(this IRecord record, IMediaLabelSettings settings = null, bool includeTypeName = false)
		{
			// A null record yields an empty label instead of throwing.
			if (record is null)
				return string.Empty;

			var label1 = string.Empty;
			var label2 = string.Empty;

			if (includeTypeName)
			{
				label1 =
					record is IMediaRecord mr ? mr.MediaType.GetLabel()
					: record.GetType().Name;
			}

			// Media records are matched first, so a media record that is also a case record gets
			// its media label rather than its name.
			label2 = record switch
			{
				IMediaRecord mr => mr.GetLabel(settings),
				Notebook q => q.GetLabel(settings),
				ICaseRecord c => c.Name,
				Highlighter h => h.DisplayName,
				_ => string.Empty
			};

			// Trim drops the separator space when either part is empty.
			return (label1 + " " + label2).Trim();
		}

		/// <summary>
		/// The record that admission applies to: the record's attachment (followed to the end) or
		/// the record itself when it can be admitted, else its nearest ancestor that can; null when
		/// there is none.
		/// </summary>
		public static IAdmittableRecord? FindAdmittable(this IRecord r)
			=> FindSelfOrAncestor<IAdmittableRecord>(r.GetAttachmentOrSelf(true));

		public static IMediaRecord GetAttachmentOrSelf(this IMediaRecord r, bool recursive = false)
			=> (IMediaRecord)GetAttachmentOrSelf((IRecord)r, recursive);

		#endregion
	}
}
