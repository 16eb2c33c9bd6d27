/*
 * Extends the base media options with a scroll-text flag and an optional list of edited transcript
 * lines, registered as serializable fields with defaults false and null.
 */
using System.Collections.Generic;
using OblaRo.Data;

namespace OblaRo.Models
{
	public class DesignationOptions : MediaOptions<DesignationOptions>
	{
		private bool _scrollText;
		/// <summary>
		/// Stays null until assigned, and null is also its serialized default.
		/// </summary>
		private List<TranscriptLine> _editedLines;

		protected override void FillSerializableFields(IDataFields fields)
		{
			base.FillSerializableFields(fields);
			fields.ForType<DesignationOptions>()
				.Add("ScrollText", r => r.ScrollText, (r, v) => r.ScrollText = v, false)
				.Add("EditedLines", r => r.EditedLines, (r, v) => r.EditedLines = v, null);
		}

		public bool ScrollText
		{
			get { return _scrollText; }
			set { Notifier.SetProperty(ref _scrollText, value); }
		}

		public List<TranscriptLine> EditedLines
		{
			get { return _editedLines; }
			set { Notifier.SetProperty(ref _editedLines, value); }
		}
	}
}
