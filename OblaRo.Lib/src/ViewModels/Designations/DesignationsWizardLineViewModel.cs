/*
 * View model for one text line of the designations wizard. The line's text is parsed into a list
 * ID and name, a highlighter, a transcript (deposition), a page/line range (designation) or an
 * unknown line. Setting Text triggers a background reparse, which calls one SetAs method. That
 * method stores the record, clears the other three and sets Type. When called outside parsing, it
 * also writes the serialized form back as text. Validate checks the line against the lines above
 * it in WizardModel.Lines and sets Error or Warning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Transcripts;
using Autofac.Builder;
using System.Threading;

#nullable enable

namespace OblaRo.ViewModels.Designations
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IDesignationsWizardLineViewModel) })]
    public class DesignationsWizardLineViewModel : ViewModelBase, IDesignationsWizardLineViewModel
	{
		protected ICaseContext CaseContext { get; }

		public IDesignationsWizardViewModel WizardModel { get; }

		public ITranscriptToolkit TranscriptToolkit { get; }

		private string? _error;

		private string? _warning;

		private string? _text;

		private bool _hasValidated;

		private Highlighter? _highlighter;

		private Deposition? _deposition;

		// Each SetAs method clears the other three of these four record fields, and SetAsUnknown
		// clears all of them.
		private Designation? _designation;

		private DesignationScript? _scriptRecord;

		private DesignationWizardLineType _type;

		public string? Text
		{
			get => _text;
			set => SetTextInternal(value);
		}

		public Highlighter? Highlighter => _highlighter;

		public Deposition? Deposition => _deposition;

		public Designation? Designation => _designation;

		public DesignationScript? ScriptRecord => _scriptRecord;

		// Any non-whitespace Error turns every type flag, IsIgnored included, to false.
		public bool IsIgnored => !HasError && Type == DesignationWizardLineType.Unknown;

		public bool IsDeposition => !HasError && Type == DesignationWizardLineType.Deposition;

		public bool IsScript => !HasError && Type == DesignationWizardLineType.Script;

		public bool IsDesignation => !HasError && Type == DesignationWizardLineType.Designation;

		public bool IsHighlighter => !HasError && Type == DesignationWizardLineType.Highlighter;

		// Reset to false whenever the text changes, and set to true when each Validate call ends,
		// including early returns.
		public bool HasValidated
		{
			get => _hasValidated;
			private set
			{
				if (!Notifier.SetProperty(ref _hasValidated, value)) return;

				OnPropertyChanged(nameof(HasValidated));
			}
		}

		public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);

		// Also notifies the type flags and HasWarning along with Warning.
		public string? Warning
		{
			get => _warning;
			set
			{
				Notifier.SetProperty(ref _warning, value);
				OnPropertyChanged(nameof(IsDeposition));
				OnPropertyChanged(nameof(IsScript));
				OnPropertyChanged(nameof(IsDesignation));
				OnPropertyChanged(nameof(IsHighlighter));
				OnPropertyChanged(nameof(HasWarning));
				OnPropertyChanged(nameof(IsIgnored));
				OnPropertyChanged(nameof(Warning));
			}
		}

		public bool HasError => !string.IsNullOrWhiteSpace(Error);

		public string? Error
		{
			get => _error;
			set
			{
				Notifier.SetProperty(ref _error, value);
				OnPropertyChanged(nameof(IsDeposition));
				OnPropertyChanged(nameof(IsScript));
				OnPropertyChanged(nameof(IsDesignation));
				OnPropertyChanged(nameof(IsHighlighter));
				OnPropertyChanged(nameof(HasError));
				OnPropertyChanged(nameof(IsIgnored));
				OnPropertyChanged(nameof(Error));
			}
		}

		// The dependent notifications are posted through the main thread dispatcher instead of
		// being raised in the setter.
		public DesignationWizardLineType Type
		{
			get => _type;
			set
			{
				Notifier.SetProperty(ref _type, value);
				OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(
						(() =>
						{
							OnPropertyChanged(nameof(Deposition));
							OnPropertyChanged(nameof(ScriptRecord));
							OnPropertyChanged(nameof(Designation));
							OnPropertyChanged(nameof(Highlighter));
							OnPropertyChanged(nameof(IsDeposition));
							OnPropertyChanged(nameof(IsScript));
							OnPropertyChanged(nameof(IsDesignation));
							OnPropertyChanged(nameof(IsHighlighter));
							OnPropertyChanged(nameof(IsIgnored));
							OnPropertyChanged(nameof(Type));
						}),
						CancellationToken.None);
			}
		}

		// True while ReparseText runs, so the SetAs methods keep the user's text instead of
		// writing their serialized form.
		private bool IsSettingText { get; set; }

		// One-based; the line at index 0 reports 1.
		public int LineNumber => WizardModel.Lines.IndexOf(this) + 1;

		public DesignationsWizardLineViewModel(ICaseContext caseContext, ITranscriptToolkit transcriptToolkit, IDesignationsWizardViewModel wizardModel, IViewModelContext viewModelContext)
			: base(viewModelContext)
		{
			this.CaseContext = caseContext;
			this.WizardModel = wizardModel;
			this.TranscriptToolkit = transcriptToolkit;
		}
		
		// Returns true when the line is acceptable. Error is cleared first, but Warning is reset
		// only on the designation path.
		public bool Validate()
		{
			try
			{
				Error = null;

				if (!IsIgnored)
				{
					if (Designation != null)
					{
						DesignationScript? scriptRecord = null;
						Deposition? deposition = null;
						// Walks from the top down to this line, keeping the most recent list and
						// transcript lines seen, so a designation belongs to the nearest ones
						// above it.
						foreach (var line in WizardModel.Lines.ReadOnly)
						{
							if (line.IsScript)
							{
								scriptRecord = line.ScriptRecord;
							}
							else if (line.IsDeposition)
							{
								deposition = line.Deposition;
							}

							if (line == this)
							{
								if (scriptRecord == null && deposition == null)
								{
									Error = "No list ID or transcript specified.";
									return false;
								}
								else if (scriptRecord == null)
								{
									Error = "No list ID specified.";
									return false;
								}
								else if (deposition == null)
								{
									Error = "No transcript specified.";
									return false;
								}
								
								PageLineRange pageLineRange = this.Designation.Limit.PageLineRange;
								var transcript = deposition.Transcript;
								bool pageInRange = pageLineRange.BeginPage >= transcript.PageLineRange.Begin.Page;
								bool lineInRange1 = pageLineRange.Begin.Line<=transcript.LinesPerPage;
								bool pageInRange2 = pageLineRange.EndPage <= transcript.PageLineRange.End.Page;
								bool lineInRange2 = pageLineRange.End.Line<=transcript.LinesPerPage;

								if (!lineInRange1 || !lineInRange2)
								{
									Error = "Last line is after last transcript line.";
									return false;
								}

								if (!deposition.TryGetTranscriptLines(out var transcriptLines))
								{
									Error = "Transcript file could not be found.";
									return false;
								}

								int firstLineIndex = transcriptLines.FindLineIndex(pageLineRange.Begin);
								int lastLineIndex = transcriptLines.FindLineIndex(pageLineRange.End);
								int lineCount = lastLineIndex - firstLineIndex + 1;
								// Prefix checks run only when at least one line in the range is
								// prefixed.
								bool containsOmissions = transcriptLines.Skip(firstLineIndex).Take(lineCount).ToList().Any(d => d.IsPrefixed);
                                                                
                                Warning = null;

								if (containsOmissions)
								{
									var firstLine = transcriptLines[firstLineIndex];
									bool firstLineIsPrefixed = firstLine.IsPrefixed;
									// Defaults to true. The lines after the range are scanned
									// within the first line's video, and the first synced line's
									// prefix flag is taken. A video change or no synced line keeps
									// true.
									bool lastLineIsPrefixed = true;

									int nextLineIndex = lastLineIndex + 1;
									if (nextLineIndex < transcriptLines.Count - 1)
									{
										foreach (var nextLine in transcriptLines.Skip(nextLineIndex))
										{
											if (nextLine.VideoId != firstLine.VideoId)
											{
												break;
											}
											if (nextLine.IsSynced)
											{
												lastLineIsPrefixed = nextLine.IsPrefixed;
												break;
											}
										}
									}

									if (!firstLineIsPrefixed && !lastLineIsPrefixed)
									{
										Warning = "Designation doesn't begin or end at a Q/A prefix";
									}
									else if (!firstLineIsPrefixed)
									{
										Warning = "Designation doesn't begin at a Q/A prefix";
									}
									else if (!lastLineIsPrefixed)
									{
										Warning = "Designation doesn't end at a Q/A prefix";
									}
								}

								// A range spanning two segments requires the last segment's
								// barcode ID to be one more than the first's. For example, 4 and 5
								// pass, while 4 and 6 fail.
								var firstSegment = TranscriptToolkit.FindSegment(pageLineRange.Begin, deposition.Children.ReadOnly);
								var lastSegment = TranscriptToolkit.FindSegment(pageLineRange.End, deposition.Children.ReadOnly);
								if (firstSegment == null || lastSegment == null)
								{
									Error = "Invalid video segment.";
									return false;
								}
								else if (firstSegment != lastSegment)
								{
									var segmentBarcodeId1 = lastSegment.Limit?.SegmentBarcodeId;
									var segmentBarcodeId2 = firstSegment.Limit?.SegmentBarcodeId + 1;
									if (segmentBarcodeId1 != segmentBarcodeId2)
									{
										Error = "First and last lines must be in contiguous video segments.";
										return false;
									}
								}
								if (!pageInRange)
								{
									Error = "First page is before first page of transcript.";
									return false;
								}
								else if (!pageInRange2)
								{
									Error = "Last page is after last page of transcript.";
									return false;
								}
								break;
							}
						}

						return true;
					}
					else if (Deposition != null)
					{
						return true;
					}
					else if (ScriptRecord != null)
					{
						// Duplicate IDs, compared with BarcodeComparer, and duplicate names,
						// compared case-insensitively, are checked only against list lines above
						// this one. The loop stops at this line.
						foreach (var line in WizardModel.Lines.ReadOnly)
						{
							if (line != this && line.IsScript)
							{
								if (BarcodeComparer.Default.Equals(line.ScriptRecord!.Id, this.ScriptRecord.Id))
								{
									Error = "List ID is already in use.";
									return false;
								}
								else if (!string.IsNullOrWhiteSpace(line.ScriptRecord!.Name))
								{
									if (line.ScriptRecord!.Name!.Equals(this.ScriptRecord!.Name, StringComparison.OrdinalIgnoreCase))
									{
										Error = "List name is already in use.";
										return false;
									}
								}
							}
							if (line == this) break;
						}
						// A list ID also must not match any ID in WizardModel.NonScriptIds.
						foreach (var id in WizardModel.NonScriptIds)
						{
							if (BarcodeComparer.Default.Equals(id, this.ScriptRecord.Id))
							{
								Error = "List ID is already in use.";
								return false;
							}
						}
						return true;
					}
					else if (Highlighter != null)
					{
						return true;
					}
				}
				// Reached for unknown lines and for typed lines without a record. Bracketed text
				// that did not parse gets a tag error, and any text with a digit gets a range
				// error. Plain text such as "Notes" is accepted.
				var isBracketed = IsTextBracketed();
				bool isTextNumeric = IsTextNumeric();
				if (isBracketed)
				{
					if (DesignationSerializer.IsTranscriptTag(Text)) Error = "Unknown transcript.";
					else if (DesignationSerializer.IsHighlighterTag(Text)) Error = "Unknown highlighter.";
					else Error = "Invalid tag.";
					return false;
				}
				else if (isTextNumeric)
				{
					Error = "Invalid page/line range";
					return false;
				}

				return true;
			}
			finally 
			{
				this.HasValidated = true;
			}
		}

		public void SetAsHighlighter(Highlighter highlighter)
		{
			// Assigning the same highlighter again changes nothing. The serialized text is written
			// with doNotParse, so it is not parsed back.
			if (!Notifier.SetProperty(ref _highlighter, highlighter)) return;
			if (!IsSettingText)
            {
                SetTextInternal(DesignationSerializer.SerializeHighlighterId(highlighter), true);
            }

			_deposition = null;
			_designation = null;
			_scriptRecord = null;
			Type = DesignationWizardLineType.Highlighter;
		}

		public void SetAsDeposition(Deposition deposition)
		{
			if (!Notifier.SetProperty(ref _deposition, deposition)) return;
			if (!IsSettingText)
            {
                SetTextInternal(DesignationSerializer.SerializeDepositionId(deposition), true);
            }

			_highlighter = null;
			_designation = null;
			_scriptRecord = null;
			Type = DesignationWizardLineType.Deposition;
		}

		public void SetAsScript(DesignationScript script)
		{
			if (!Notifier.SetProperty(ref _scriptRecord, script)) return;
			if (!IsSettingText)
            {
				SetTextInternal(DesignationSerializer.SerializeScriptIdName(script), true);
			}

			_deposition = null;
			_designation = null;
			_highlighter = null;
			Type = DesignationWizardLineType.Script;
		}

		public void SetAsDesignation(Designation designation)
		{
			if (!Notifier.SetProperty(ref _designation, designation)) return;
			if (!IsSettingText)
			{
				SetTextInternal(DesignationSerializer.SerializePageLineRange(designation.Limit.PageLineRange, null), true);
			}

			_deposition = null;
			_scriptRecord = null;
			_highlighter = null;
			Type = DesignationWizardLineType.Designation;
		}

		public void SetAsUnknown()
		{
			_highlighter = null;
			_deposition = null;
			_designation = null;
			_scriptRecord = null;
			Type = DesignationWizardLineType.Unknown;
		}

		public override string ToString()
		{
			return "{" + Text + " " + base.ToString() + "}";
		}

		// Only leading and trailing CR/LF are trimmed, and unchanged text returns at once. A
		// reparse runs unless doNotParse is set; text that is null or whitespace is always
		// reparsed. The reparse is not awaited, and its faults are logged.
		private void SetTextInternal(string? text, bool doNotParse = false)
		{
			text = text?.Trim('\r', '\n');
			if (!Notifier.SetProperty(ref _text, text)) return;

            using (BeginNotifySuspensionScope())
            {
                HasValidated = false;

				if ( string.IsNullOrWhiteSpace(text) || !doNotParse )
                {
					ReparseText().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
				}       
             }

            OnPropertyChanged(nameof(Text));
        }

		// Tried in order: list ID and name, highlighter, transcript, then page/line range;
		// anything else becomes unknown. Existing ScriptRecord and Designation records are reused
		// before new ones are created.
		private async Task ReparseText()
		{
			using (BeginNotifySuspensionScope())
			{
				string? text = Text?.Trim('\r', '\n');
				try
				{
					IsSettingText = true;
					if (!string.IsNullOrWhiteSpace(text))
					{
						if (DesignationSerializer.TryParseScriptIdName(text, out string id, out string name))
						{
							var script = (this.ScriptRecord ?? CaseContext.Repository.CreateRecord<DesignationScript>());
							script.Id = id;
							script.Name = name;
							SetAsScript(script);

							return;
						}

						var highlighters = WizardModel.Highlighters;
						var depositions = WizardModel.Depositions;
						if (DesignationSerializer.TryParseHighlighter(text, out var highlighter, highlighters))
						{
							SetAsHighlighter(highlighter);
							return;
						}
						
						if (DesignationSerializer.TryParseDeposition(text, out var deposition, depositions))
						{
							await deposition.LoadChildren(CaseContext.Repository);
							// After the await, the text may have changed, in which case this parse
							// is dropped. The flag is set again because a parse started during the
							// await may have cleared it in its finally block.
							if (Text?.Trim('\r', '\n') != text) return;
							IsSettingText = true;
							SetAsDeposition(deposition);
							return;
						}

						// Bracketed text is never treated as a page/line range.
						if (!IsTextBracketed() && PageLineRange.TryParse(Text, out var pageLineRange))
						{
							var designation = this.Designation;
							if (designation == null)
							{
								designation = CaseContext.Repository.CreateRecord<Designation>();
								designation.Limit = designation.CreateLimit();
							}
							designation.Limit.PageLineRange = pageLineRange;
							SetAsDesignation(designation);

							return;
						}
					}

					SetAsUnknown();
				}
				finally 
				{ 
					IsSettingText = false; 
				}
			}
		}

		// Whitespace is trimmed first, and only a leading "[" is checked.
		private bool IsTextBracketed()
		{
			var text = this.Text?.Trim();
			if (string.IsNullOrWhiteSpace(text)) return false;

			return text.StartsWith("[");
		}

		// True when the text is not bracketed and holds a digit anywhere; for example, "Page 5"
		// counts.
		private bool IsTextNumeric()
		{
			var text = this.Text?.Trim();
			if (string.IsNullOrWhiteSpace(text) || IsTextBracketed()) return false;

			return text.Any(char.IsDigit);
		}
	}
}
