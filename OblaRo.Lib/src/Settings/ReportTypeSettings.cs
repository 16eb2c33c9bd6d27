/*
 * Provides the shared settings for a single report type, plus a generic layer that lets each
 * concrete report type clone itself and copy into instances of its own type. The sealed
 * non-generic CopyTo sends the call to the typed CopyTo when the destination has the same concrete
 * type. Otherwise it copies only the common fields declared in the non-generic class.
 */
using System;
using System.Collections.Generic;
using OblaRo.IO;

namespace OblaRo.Settings
{
    public abstract class ReportTypeSettings<TSelf> : ReportTypeSettings
        where TSelf : ReportTypeSettings<TSelf>, new()
    {
        /// <summary>
        /// Returns a fresh TSelf made with the parameterless constructor that the new() constraint
        /// requires.
        /// </summary>
        public override ReportTypeSettings CloneEmpty()
        {
            return new TSelf();
        }

        /// <summary>
        /// Subclasses override this to copy their own fields and call base so the common fields are
        /// copied too.
        /// </summary>
        public virtual void CopyTo(TSelf destination, bool deepCopy = false)
        {
            // A base call is not virtual, so this goes to the non-generic
            // ReportTypeSettings.CopyTo and never back into the sealed override below, which
            // avoids recursion.
            base.CopyTo(destination, deepCopy);
        }

        /// <summary>
        /// Sealed so every copy through the non-generic type goes through this check. For example,
        /// copying into an instance of another report type moves only the seven common fields.
        /// </summary>
        public sealed override void CopyTo(ReportTypeSettings destination, bool deepCopy = false)
        {
            if (destination is TSelf dest2)
            {
                CopyTo(dest2, deepCopy);
            }
            else
            {
                base.CopyTo(destination, deepCopy);
            }
        }
    }



    public abstract class ReportTypeSettings : SettingsBase<ReportTypeSettings>
    {
        private bool _confirmBeforeOverwrite;
        private bool _showInViewer;
        private bool _showInFilesystem;
        private FileType _fileType;
        private FilenameFormat _filenameFormat;
        private ReportStyle _style;
        private float _maxPerceivedTextLightness;

        public abstract void CopyTo(ReportSettings destination, bool deepCopy = false);

        /// <summary>
        /// MaxPerceivedTextLightness defaults to 0.85f, and its setter does not clamp the value.
        /// </summary>
        public override void SetDefaults()
        {
            ShowInViewer = true;
            ShowInFilesystem = false;
            FilenameFormat = FilenameFormat.Id;
            ConfirmBeforeOverwrite = true;
            FileType = FileType.Pdf;
            Style = ReportStyle.Standard;
            MaxPerceivedTextLightness = 0.85f;
        }

        public override void CopyTo(ReportTypeSettings destination, bool deepCopy = false)
        {
            destination.ConfirmBeforeOverwrite = ConfirmBeforeOverwrite;
            destination.ShowInFilesystem = ShowInFilesystem;
            destination.ShowInViewer = ShowInViewer;
            destination.FilenameFormat = FilenameFormat;
            destination.FileType = FileType;
            destination.Style = Style;
            destination.MaxPerceivedTextLightness = MaxPerceivedTextLightness;
        }

        public float MaxPerceivedTextLightness
        {
            get => _maxPerceivedTextLightness;
            set => Notifier.SetProperty(ref _maxPerceivedTextLightness, value);
        }

        public bool ConfirmBeforeOverwrite
        {
            get => _confirmBeforeOverwrite;
            set => Notifier.SetProperty(ref _confirmBeforeOverwrite, value);
        }

        public bool ShowInViewer
        {
            get => _showInViewer;
            set => Notifier.SetProperty(ref _showInViewer, value);
        }

        public bool ShowInFilesystem
        {
            get => _showInFilesystem;
            set => Notifier.SetProperty(ref _showInFilesystem, value);
        }

        public FilenameFormat FilenameFormat
        {
            get => _filenameFormat;
            set => Notifier.SetProperty(ref _filenameFormat, value);
        }

        public FileType FileType
        {
            get => _fileType;
            set => Notifier.SetProperty(ref _fileType, value);
        }

        public ReportStyle Style
        {
            get => _style;
            set => Notifier.SetProperty(ref _style, value);
        }
    }

}
