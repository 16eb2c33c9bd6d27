// Stand-in for Ookii.Dialogs.Wpf (not served by the package registry).
using System;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    /// <summary>A file dialog, shown through the common file dialog of WPF.</summary>
    public abstract class VistaFileDialog
    {
        private readonly FileDialog _dialog;

        protected VistaFileDialog(FileDialog dialog)
        {
            _dialog = dialog;
        }

        public string FileName
        {
            get => _dialog.FileName;
            set => _dialog.FileName = value;
        }

        public string[] FileNames => _dialog.FileNames;

        public string Filter
        {
            get => _dialog.Filter;
            set => _dialog.Filter = value;
        }

        public bool AddExtension
        {
            get => _dialog.AddExtension;
            set => _dialog.AddExtension = value;
        }

        public string DefaultExt
        {
            get => _dialog.DefaultExt;
            set => _dialog.DefaultExt = value;
        }

        public string Title
        {
            get => _dialog.Title;
            set => _dialog.Title = value;
        }

        /// <summary>Shows the dialog, owned by <paramref name="owner"/> when one is given.</summary>
        /// <returns>True when the user chose a file.</returns>
        public bool? ShowDialog(Window owner) => owner is null ? _dialog.ShowDialog() : _dialog.ShowDialog(owner);
    }

    public class VistaOpenFileDialog : VistaFileDialog
    {
        private readonly OpenFileDialog _openDialog;

        public VistaOpenFileDialog() : this(new OpenFileDialog())
        {
        }

        private VistaOpenFileDialog(OpenFileDialog dialog) : base(dialog)
        {
            _openDialog = dialog;
        }

        public bool Multiselect
        {
            get => _openDialog.Multiselect;
            set => _openDialog.Multiselect = value;
        }
    }

    public class VistaSaveFileDialog : VistaFileDialog
    {
        public VistaSaveFileDialog() : base(new SaveFileDialog())
        {
        }
    }

    /// <summary>A folder dialog, shown through the folder browser of Windows Forms.</summary>
    public class VistaFolderBrowserDialog
    {
        public string SelectedPath { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Gets or sets whether the description is the dialog's title. The folder browser shows
        /// the description above its folders either way.
        /// </summary>
        public bool UseDescriptionForTitle { get; set; }

        /// <summary>Shows the dialog, owned by <paramref name="owner"/> when one is given.</summary>
        /// <returns>True when the user chose a folder.</returns>
        public bool? ShowDialog(Window owner)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = SelectedPath ?? string.Empty, Description = Description ?? string.Empty })
            {
                var result = owner is null
                    ? dialog.ShowDialog()
                    : dialog.ShowDialog(new OwnerWindow(new WindowInteropHelper(owner).Handle));
                if (result != System.Windows.Forms.DialogResult.OK)
                    return false;
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }

        private sealed class OwnerWindow : System.Windows.Forms.IWin32Window
        {
            public OwnerWindow(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
