/*
 * Reads a delimited text file whose lines pair a media ID with a Bates number and applies the
 * resulting Bates number assignments when the import completes. ImportLine runs once per line and
 * only collects pending assignments in BatesNumberAssignments. OnComplete then optionally extends
 * the set, optionally asks the user about conflicts, and passes everything to the Bates service in
 * one call. The pending list is emptied after each completion, whether it succeeds, is cancelled
 * or fails.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.IO.Import
{
    public class BatesNumbersTextImport : TextImport<DelimitedTextLine>
    {
        /// <summary>
        /// Assignments gathered across lines; nothing is written until OnComplete.
        /// </summary>
        private List<BatesNumberAssignment> BatesNumberAssignments { get; } = new List<BatesNumberAssignment>();

        public BatesNumbersTextImport(string path, IImportContext importContext)
            : base(path, importContext)
        {
        }

        protected override async Task OnComplete(IExecutionStatus status)
        {
            try
            {
                var newAssignments = BatesNumberAssignments.ToReadOnly();
                // An import with no usable lines ends here without calling the Bates service.
                if (newAssignments.Count == 0)
                {
                    return;
                }

                if (ImportContext.Settings.AssignBatesNumbersToEnd)
                {
                    // The service computes further assignments that follow the collected ones,
                    // honouring the skip-existing setting. They are appended so that conflict
                    // checking and assignment cover both sets.
                    var subsequentAssignments = await ImportContext.BatesService.GetSubsequentAssignments(newAssignments, false, true, ImportContext.Settings.SkipExistingBatesNumbers, status);
                    newAssignments = newAssignments.Concat(subsequentAssignments).ToReadOnly();
                }

                if (ImportContext.Settings.WarnOnDuplicateBatesNumbers)
                {
                    var conflicting = await ImportContext.BatesService.GetConflictingAssignments(newAssignments, ExecutionStatus.None);
                    if (conflicting.Any())
                    {
                        var newBatesNumbers = conflicting.SelectToReadOnly(d => d.BatesNumber);

                        var dlg = ImportContext.NavigationService.CreateMessageDialog();
                        ImportContext.BatesService.PrepareConflictDialog(dlg, newBatesNumbers);
                        // Any answer other than Yes aborts by throwing, so Assign is not reached
                        // and nothing is applied.
                        if (await dlg.ShowDialog() != DialogResult.Yes)
                        {
                            // Cancel the import process
                            throw new OperationCanceledException("The import operation was cancelled.");
                        }
                    }
                }

                // Apply the assignments
                await ImportContext.BatesService.Assign(newAssignments, status);
            }
            finally
            {
                // Runs on every exit path, so a failed or cancelled import does not carry its
                // assignments into the next completion.
                BatesNumberAssignments.Clear();
            }
        }

        protected override async Task ImportLine(DelimitedTextLine line, IExecutionStatus status)
        {
            if (line.IsEmpty)
            {
                return;
            }

            // The first column is the media ID, cleaned as a barcode, and the second is the Bates
            // number; a line missing either is skipped silently.
            var mediaId = BarcodeHelper.CleanBarcode(line.Tokens.FirstOrDefault(), true);
            if (string.IsNullOrWhiteSpace(mediaId))
            {
                return;
            }

            var batesNumber = line.Tokens.Skip(1).Take(1).FirstOrDefault() ?? "";
            if (string.IsNullOrWhiteSpace(batesNumber))
            {
                return;
            }

            // Unlike a blank field, an unknown media ID fails the line with an exception.
            var medias = (await ImportContext.Repository.Read(r => r.FindByMediaId(mediaId, null, status.CancellationToken))).OfType<IMediaRecord>().ToReadOnly();
            if (medias.Count == 0)
            {
                throw new Exception("No media found with ID = '" + mediaId + "'");
            }

            var skipExisting = Settings.SkipExistingBatesNumbers;

            foreach (var mediaRecord in medias)
            {
                if (mediaRecord is IL1Media l1Media)
                {
                    // Assign consecutive numbers to L1 children
                    await l1Media.LoadChildren(ImportContext.Repository);
                    var children = l1Media.Children.ReadOnly.ToReadOnly<IL2Media>();

                    // The service derives the children's assignments from the line's starting
                    // number and the skip-existing setting.
                    foreach (var assignment in ImportContext.BatesService.GetConsecutiveAssignments(children, batesNumber, skipExisting))
                    {
                        BatesNumberAssignments.Add(assignment);
                    }
                }
                else if (mediaRecord is IL2Media l2Media)
                {
                    var wasEmpty     = string.IsNullOrWhiteSpace(l2Media.BatesNumber);
                    var numberExists = string.Equals(l2Media.BatesNumber, batesNumber, StringComparison.OrdinalIgnoreCase);

                    // With skip-existing on, a record that already holds a different non-blank
                    // number is left alone. A blank number, or the same number ignoring case, is
                    // still assigned. For example, existing ABC005 with line ABC001 is skipped,
                    // while existing abc001 with line ABC001 is kept.
                    if (skipExisting && (!wasEmpty) && (!numberExists))  { continue; }

                    var assignment = new BatesNumberAssignment(l2Media, batesNumber);
                    BatesNumberAssignments.Add(assignment);
                }
                else
                {
                    // Records that are neither L1 nor L2 produce no assignment.
                    continue;
                }
            }
        }
    }
}
