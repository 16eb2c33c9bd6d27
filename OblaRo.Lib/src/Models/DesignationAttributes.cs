/*
 * Holds the settings kept for each designation on top of the annotation base attributes: a
 * read-only flag, text scrolling, hidden video and a list of edited transcript lines.
 * FillSerializableFields extends the base registration with these four values. Every setter goes
 * through Notifier.SetProperty.
 */
using System.Collections.Generic;

using OblaRo.Data;

namespace OblaRo.Models
{
    //========================================================================================================

    public class DesignationAttributes : AnnotationAttributesBase<DesignationAttributes>
    {
        private bool _isReadOnly = false;
        private bool _scrollText = false;
        /// <summary>
        /// Starts as null rather than an empty list, so readers must handle a missing list of
        /// edited lines.
        /// </summary>
        private List<TranscriptLine> _editedLines = null;
        private bool _hideVideo = false;

        //--------------------------------------------------------------------------------------------------------

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // Each value is registered by name with accessors that use the public properties, so a
            // loaded value goes through SetProperty like any other assignment.
            fields.ForType<DesignationAttributes>()
                .Add<bool>("IsReadOnly", r => r.IsReadOnly, (r, v) => r.IsReadOnly = v)
                .Add<bool>("ScrollText", r => r.ScrollText, (r, v) => r.ScrollText = v)
                .Add<List<TranscriptLine>>("EditedLines", r => r.EditedLines, (r, v) => r.EditedLines = v)
                .Add<bool>("HideVideo", r => r.HideVideo, (r, v) => r.HideVideo = v);
        }

        //--------------------------------------------------------------------------------------------------------

        public bool IsReadOnly
        {
            get => _isReadOnly;
            set => Notifier.SetProperty(ref _isReadOnly, value);
        }

        public bool ScrollText
        {
            get => _scrollText;
            set => Notifier.SetProperty(ref _scrollText, value);
        }

        public bool HideVideo
        {
            get => _hideVideo;
            set => Notifier.SetProperty(ref _hideVideo, value);
        }

        public List<TranscriptLine> EditedLines
        {
            get => _editedLines;
            set => Notifier.SetProperty(ref _editedLines, value);
        }
    }
}
