using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Base;
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels.Designations
{
	/// <summary>
	/// A view model class which represents a dialog that is used to edit transcript text.
	/// </summary>
	[ServiceRegistrationAttribute(ServiceInstanceScope.InstancePerDependency, typeof(IEditDesignationTextViewModel))]
	public class EditDesignationTextViewModel : DialogViewModelBase, IEditDesignationTextViewModel
    {
		private bool _isTextEdited;

        /// <summary>
        /// Initializes a new instance of the <see cref="EditDesignationTextViewModel"/> class.
        /// </summary>
        /// <param name="designationsContext">The designations context.</param>
        /// <param name="viewModelContext">The view model context.</param>
        public EditDesignationTextViewModel(IDesignationsContext designationsContext, IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
			this.DesignationsContext = designationsContext;

            this.DisplayName = "Edit Designation Text";
            this.YesCaption = "Save Changes";

            this.SetViewSynchronizationEnabled(this.Lines, true);
		}

		/// <summary>
        /// Reverts the text to the original transcript text.
        /// </summary>
        public void RevertText()
        {
			LoadLines(true);
		}

        /// <inheritdoc/>
        protected override async Task OnYesResult()
        {
            var designation = this.Designation;
            if (designation == null)
            {
                return;
            }

			var editedLines = new List<TranscriptLine>();

			var originalLines = this.OriginalLines;
			if (originalLines == null)
			{
				await base.OnYesResult();
				return;
			}

			var currentLines = this.Lines.ReadOnly;
			// Edits are found by comparing positions, which requires the current lines to map one
			// to one onto the original lines.
			Guard.IsTrue(originalLines.Count == currentLines.Count, "countsAreEqual");

            for (var i = 0; i < currentLines.Count; i++)
            {
				var line = currentLines[i].Item;

                // Only lines whose text differs from the transcript are saved; a line edited back
                // to its original text is dropped from the edits.
                if (originalLines[i].Text != line.Text)
                {
					editedLines.Add(new TranscriptLine()
					{
						PageLine = line.PageLine,
						Prefix = line.Prefix?.Trim(),
						Text = line.Text?.Trim(),
						IsEdited = true
					});
                }
            }

			// Replaces the whole edited-line list, so reverting and saving clears earlier edits.
			designation.GetOptions<DesignationOptions>(true).EditedLines = editedLines;
			// The save finishes before the base result handler runs, which keeps the dialog open
			// until the write completes.
			await this.OblaRoContext.Repository.Upsert(designation);

            await base.OnYesResult();
        }

        /// <inheritdoc/>
        protected override void OnViewAppearing()
        {
            base.OnViewAppearing();

			LoadLines();
		}

        /// <summary>
        /// Loads the transcript lines associated with the current designation.
        /// </summary>
        /// <param name="doNotIncludeEdits">A value indicating that edits to the text should be ignored.</param>
        private void LoadLines(bool doNotIncludeEdits = false)
        {
			var designation = this.Designation;
			var deposition = this.Designation?.Parent?.Parent;
			var limit = designation?.Limit;
			var thisCase = this.OblaRoContext.Case;
            // No designation, limit or open case leaves the lines and original lines untouched.
            if (limit == null || thisCase == null)
			{
				return;
			}

			if (!deposition.TryGetTranscriptLines(thisCase, out var allLines))
			{
				return;
			}

			var firstLineIndex = allLines.FindLineIndex(limit.FirstPageLine);
			var lastLineIndex = allLines.FindLineIndex(limit.LastPageLine);
			// A range whose bounds are missing or reversed is ignored rather than clamped.
			if (firstLineIndex < 0 ||
				lastLineIndex < 0 ||
				firstLineIndex > lastLineIndex)
			{
				return;
			}

			// Inclusive range: first index 10 and last index 14 take 5 lines.
			this.OriginalLines = allLines.Skip(firstLineIndex).Take(lastLineIndex - firstLineIndex + 1).ToReadOnly();
            // Line models wrap clones, so editing them leaves OriginalLines as the comparison
            // baseline.
            var lines = this.OriginalLines.Select((l, i) => DesignationsContext.CreateLineModel(l.Clone(true), deposition, firstLineIndex + i)).ToReadOnly();
            if (lines.Count == 0)
            {
				this.Lines.Clear();
				return;
			}

            // The first line always shows its page number, even when it starts mid-page.
            lines.First().ForcePageNumber = true;
			// Reset before edits are reapplied, so after a revert the flag stays false.
			this.IsTextEdited = false;

			if (!doNotIncludeEdits)
            {
				var editedLines = designation.Options?.EditedLines;
				if (editedLines?.Count > 0)
                {
					foreach (var editedLine in editedLines.WhereNotNull())
					{
						var line = lines.FirstOrDefault(l => l.Item.PageLine == editedLine.PageLine)?.Item;
						if (line != null)
						{
							// Set only when a saved edit actually differs from the transcript
							// text.
							this.IsTextEdited |= editedLine.Text != line.Text;
							line.Text = editedLine.Text;
						}
					}
                }
			}

			// The list is replaced only after edits are applied, so the view never shows unedited
			// text first.
			this.Lines.SetItems(lines);
        }

		/// <summary>
        /// Gets the designations context.
        /// </summary>
		private IDesignationsContext DesignationsContext { get; }

		/// <summary>
        /// Gets the original transcript lines.
        /// </summary>
		private IReadOnlyArray<TranscriptLine> OriginalLines { get; set; }

		/// <summary>
        /// Gets the lines.
        /// </summary>
        public ObservableList<ITranscriptLineViewModel> Lines { get; } = new ObservableList<ITranscriptLineViewModel>();
        IReadOnlyArray<ITranscriptLineViewModel> IEditDesignationTextViewModel.Lines => this.Lines.ReadOnly;

		/// <summary>
		/// Gets and sets the current designation.
		/// </summary>
		public Designation Designation { get; set; }

        /// <summary>
        /// Gets a value indicating if the transcript lines were edited.
        /// </summary>
        public bool IsTextEdited
        {
            get => this._isTextEdited;
            set => this.Notifier.SetProperty(ref this._isTextEdited, value);
        }
    }
}
