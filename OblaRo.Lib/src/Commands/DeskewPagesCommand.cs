/*
 * Straightens scanned pages in batches by measuring each page image's skew and turning it into a
 * new rotation. Update groups the selected pages by parent record and holds a shared PDF open
 * while its group is processed. It passes each group to the inherited batch update with a share of
 * progress sized to that group. GetRotation measures skew on a freshly created image and fits the
 * correction onto the page's current quarter-turn orientation.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Utils;

namespace OblaRo.Commands
{
    public interface IDeskewPagesCommand : ICommand<IRecordCommandParameter> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IDeskewPagesCommand))]
    public class DeskewPagesCommand : BatchMediaRotateCommandBase<IRecordCommandParameter>, IDeskewPagesCommand
    {
        public DeskewPagesCommand(IMediaProvider mediaProvider, ICommandContext commandContext)
            : base(mediaProvider, commandContext)
        {
            DisplayName = "Deskew Pages";
            IsLongRunning = true;
        }

        protected override bool CanExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext)
        {
            return true;
        }


        protected override async Task Update(IReadOnlyArray<IL2MediaWithFile> records, IRecordCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
        {
            // Grouping by parent means the PDF hold below is taken once per parent record rather
            // than once per page.
            var l2sPerL1 = records.GroupBy(r => r.Parent);
            foreach (var l2sForL1 in l2sPerL1)
            {
                IDisposable heldPdf = null;

                var l1 = l2sForL1.Key;
                var doc = l1 as Document;
                var isFileShared = doc != null && doc.IsFileShared;
                if (isFileShared) //hold the file while we update it
                {
                    var filePath = doc.GetAbsoluteFilePath();
                    if (CommandContext.FileManager.IsPdfPath(filePath))
                    {
                        var pdf = MediaProvider.GetPdfDocument(filePath, false);
                        // A hold is taken only for shared documents with a PDF path; non-PDF
                        // shared files and unshared documents run with heldPdf left null.
                        heldPdf = pdf.HoldReference(status.CancellationToken);
                    }
                }

                try
                {
                    var l2sReadOnly = l2sForL1.ToReadOnly();
                    // The progress range is the group's fraction of all records; for example, 3
                    // pages out of 12 get 0.25 of the overall status.
                    var statusForL1 = status.ToRange(l2sReadOnly.Count / (float)records.Count);
                    await base.Update(l2sReadOnly, param, caseContext, statusForL1);
                }
                finally
                {
                    // Disposing in finally ends the hold even when the base update throws or is
                    // cancelled.
                    heldPdf?.Dispose();
                }
            }
        }

        protected override async Task<float> GetRotation(float currentDegreesClockwise, IL2MediaWithFile media, IRecordCommandParameter param, IExecutionStatus status)
        {
            var page = media as Page;
            if (page == null)
            {
                throw new OperationCanceledException();
            }

            var parameters = new ImageParameters(MediaProvider.GetImageableFile(page), 800);

            //create the image
            var skew = 0f;
            var image = MediaProvider.CreateImage(parameters);
            // The reference is acquired before measuring and released in finally, so it is dropped
            // even if GetSkewAngle throws.
            await image.AddReference(status.CancellationToken); 
            try
            {
                var deskewer = new Utils.Deskewer();
                skew = deskewer.GetSkewAngle(image);
            }
            finally
            {
                await image.RemoveReference();
            }

            var newRotation = -skew;

            // A correction larger than 10 degrees in either direction is not applied, and the
            // current rotation is returned as is.
            var threshold = 10f;
            var isAboveThreshold = Math.Abs(newRotation) > threshold;
            if (isAboveThreshold)
            {
                return currentDegreesClockwise; //skip updating the rotation.
            }

            // Each band is an open interval of ±10 around a quarter turn. For example, skew 2.5
            // with a current rotation of 92 gives −2.5 + 90 = 87.5. A current angle near 0 or 360
            // matches no band, so the result is just the negated skew.
            var isApprox90s = (90f - threshold < currentDegreesClockwise && currentDegreesClockwise < 90f + threshold);
            var isApprox180s = (180f - threshold < currentDegreesClockwise && currentDegreesClockwise < 180f + threshold);
            var isApprox270s = (270f - threshold < currentDegreesClockwise && currentDegreesClockwise < 270f + threshold);

            if (isApprox90s)
            {
                newRotation = newRotation + 90;
            }
            else if (isApprox180s)
            {
                newRotation = newRotation + 180;
            }
            else if (isApprox270s)
            {
                newRotation = newRotation + 270;
            }

            return newRotation;
        }      

        protected override string OperationVerb { get { return "Deskew"; } }
    }
}
