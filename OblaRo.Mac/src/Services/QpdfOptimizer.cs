/*
 * Optimizes a PDF by running the external qpdf executable with flags built from
 * PdfOptimizerParameters, and can then rasterize the result. Optimize checks that the input
 * exists, clears any existing output, and runs qpdf with its stdout and stderr lines collected. It
 * can then replace the output with a PDF rebuilt from one PNG image per page. Progress goes
 * through IExecutionStatus, and rasterizing is reported from the halfway mark.
 * QPDFOptimizerExtensions turns the parameters into qpdf's command-line arguments, with the paths
 * last.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Threading;
using OblaRo.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Services
{
    [ServiceRegistration(ServiceInstanceScope.Single, typeof(IPdfOptimizer))]
    public class QpdfOptimizer : ServiceBase, IPdfOptimizer
    {
        public QpdfOptimizer(
            IMediaContext mediaContext,
            Lazy<IOblaRoContext> oblaRoContext)
            : base(oblaRoContext)
        {
            MediaContext = mediaContext;
        }   // constructor (IMediaContext, Lazy<IOblaRoContext>)

        /// <summary>
        /// Leaves every option other than the two paths at its initial value.
        /// </summary>
        public Task Optimize(string inputPdfPath, string outputPdfPath, IExecutionStatus status)
            => this.Optimize(
                    new PdfOptimizerParameters
                    {
                        InputPath = inputPdfPath,
                        OutputPath = outputPdfPath
                    },
                    status
                );

        public async Task Optimize(PdfOptimizerParameters parameters, IExecutionStatus status)
        {
            var inputPath = parameters.InputPath;
            
            // A missing input fails before anything is deleted or started.
            if (!File.Exists(inputPath))
            {
                throw new FileNotFoundException("Input file not found", parameters.InputPath);
            }

            var outputPath = parameters.OutputPath;

            // An existing output is first unloaded from the media context and then deleted.
            if (File.Exists(outputPath))
            {
                await this.MediaContext.UnloadMedia(outputPath);
                File.Delete(outputPath);
            }

            // This path, which may differ from the requested one, is the one used for rasterizing
            // and for the final existence check.
            outputPath = this.OblaRoContext.FileManager.GetFirstAvailableFilePath(outputPath);

            await RunQpdf(parameters, outputPath, status);

            if (parameters.RasterizePDF)
            {
                // Rasterizing reports from 0.5 upward, through a sub-range of 0.5 of the status.
                status.PercentComplete = 0.5f;
                status.Message = $"Rasterizing '{Path.GetFileName(outputPath)}'";

                await RasterizePdf(outputPath, status.ToRange(0.5f));
            }

            // Any run that leaves no file at outputPath ends in this exception.
            if (!File.Exists(outputPath))
            {
                throw new Exception("Failed to save optimized PDF");
            }
        }

        protected override async ValueTask DisposeAsyncCore()
        {
            await base.DisposeAsyncCore();
            // Base disposal finishes before the qpdf process is killed, and the field is cleared
            // afterwards.
            await ProcessHelper.KillWithRetries(_qpdfProcess);
            _qpdfProcess = null;
        }   //  DisposeAsyncCore

        /// <summary>
        /// A relative path, so the existence check resolves it against the current directory, not
        /// the temp working directory.
        /// </summary>
        private readonly string _qpdfExePath = "./qpdf-x64/qpdf.exe";
        private Process _qpdfProcess;

        /// <summary>
        /// A fire-and-forget kill, used from the synchronous output handler.
        /// </summary>
        private void KillQpdfProcess() => ProcessHelper.KillWithRetries(_qpdfProcess).HandleFaulted();

        private ProcessStartInfo GenerateStartInfo(PdfOptimizerParameters parameters, string outputPath)
        {
            // Arguments are joined with single spaces; ToArguments has already quoted the paths.
            var response = parameters.ToArguments().Join(" ");

            // double-check and make sure everything is OK first
            if (!File.Exists(_qpdfExePath))
            {
                throw new InvalidOperationException("Can't locate qpdf.");
            }

            // Output and error are redirected so their lines reach the handlers in RunQpdf. No
            // shell or window is used, and qpdf runs in the temp directory.
            return new()
            {
                Arguments = response,
                FileName = _qpdfExePath,
                CreateNoWindow = true,
                RedirectStandardInput = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetTempPath()
            };
        }

        private async Task RunQpdf(PdfOptimizerParameters parameters, string outputPath, IExecutionStatus status)
        {
            var psi = GenerateStartInfo(parameters, outputPath);

            // Both streams feed this list, newest line first.
            var receivedMessagesLog = new List<String>();

            void ProcessCompleterOutputDataHandler(object sender, DataReceivedEventArgs received, CancellationToken token)
            {
                // Cancellation is checked only when a line arrives, so the kill happens on the
                // first line qpdf writes after the token is cancelled.
                if (token.IsCancellationRequested)
                {
                    KillQpdfProcess();
                }

                // A null Data marks the end of a redirected stream and is not logged.
                if (received.Data == null)
                {
                    return;
                }

                receivedMessagesLog.Insert(0, received.Data);
            }

            await ThreadHelpers.Process(
                psi,
                status: status,
                outputDataReceived: (sender, data, token) => ProcessCompleterOutputDataHandler(sender, data, token),
                errorDataReceived: (sender, data, token) => ProcessCompleterOutputDataHandler(sender, data, token)
            );
        }   //  RunQpdf (parameters)

        private async Task RasterizePdf(string pdfPath, IExecutionStatus s)
        {
            var pdf = this.MediaContext.MediaProvider.GetPdfDocument(pdfPath, true);
            var pageCount = pdf.GetPageCount();;

            // The array is indexed by page, so Parallel.For can save pages in any order while the
            // rebuilt PDF keeps page order.
            var imagePaths = new string[pageCount];

            // create temporary folder to store page-images
            using (var temp = new TempFolder(this.MediaContext.FileManager))
            {
                using (pdf.HoldReference())
                {
                    // Saving pages gets 0.7 of this status and building the new PDF gets 0.3.
                    var pageProgress = s.ToRange(0.7f);
                    // For example, 4 pages give 0.25 each, so progress reaches 1 after the last
                    // page. With zero pages the loop body never runs.
                    var pageEach = 1f / pageCount;
                    var parallelPageProgress = 0f;

                    Parallel.For(0, pageCount, i =>
                    {
                        var fileName = $"{i}.png";
                        var path = Path.Combine(temp.Path, fileName);
                        // Pages are requested 1-based while file names and array slots are
                        // 0-based, so page 1 becomes 0.png.
                        var page = pdf.GetPage(i+1, default);
                        page.Save(path, 4096); //save each page as an .png
                        imagePaths[i] = path;
                        pageProgress.PercentComplete = parallelPageProgress += pageEach;
                    });
                }

                // jump through some hoops to allow us to delete the source pdf
                // without throwing an exception
                var newFilePath = Path.ChangeExtension(pdfPath, ".rasterizing.pdf");
                // For example, report.pdf becomes report.rasterizing.pdf, or another free name if
                // that one is taken. Writing to a separate file lets the original be deleted and
                // replaced.
                newFilePath = this.MediaContext.FileManager.GetFirstAvailableFilePath(newFilePath);

                // The PDF is built from the PNGs while the temp folder still exists. The original
                // is then deleted with retries and the new file moved onto pdfPath.
                var builderProgress = s.ToRange(0.3f);

                // create a PDF from our set of created PNGs
                this.MediaContext.PdfBuilder.Generate(imagePaths, newFilePath, builderProgress);

                // let's pause a second so that PDFtoImage releases the file
                await Task.Delay(1000);

                // delete the original PDF
                await this.OblaRoContext.FileManager.DeleteWithRetries(pdfPath);
                
                // redirect the new PDF to where the old one was
                File.Move(newFilePath, pdfPath);
            }
        }   //  RasterizePdf (pdfPath, status)

        public IMediaContext MediaContext { get; }
    }   //  class QpdfOptimizer

    public static class QPDFOptimizerExtensions 
    {
        /// <summary>
        /// Option flags come first, then --verbose and --progress, then the input and output paths,
        /// which qpdf reads as positional arguments.
        /// </summary>
        public static IReadOnlyArray<string> ToArguments(this PdfOptimizerParameters opts) {
            var args = new List<string>();

            // first add parameters so that they're not at the end
            if (opts.Linearize) {
                args.Add("--linearize");
            }

            if (opts.DisableObjectStreams) {
                args.Add($"--object-streams=disable");
            }

            //  optionals
            if (opts.CoalescePageContents) {
                args.Add($"--coalesce-contents");
            }

            if (opts.FlattenAnnotations) {
                args.Add($"--flatten-annotations=screen");
            }

            // AutoRecover is inverted: --suppress-recovery is added only when it is off.
            if (!opts.AutoRecover) {
                args.Add($"--suppress-recovery");
            }

            if (opts.OptimizeImages) {
                // With every threshold at zero, every image and every inline image qualifies
                // regardless of size.
                args.Add($"--optimize-images");
                args.Add($"--oi-min-width=0");
                args.Add($"--oi-min-height=0");
                args.Add($"--oi-min-area=0");

                args.Add($"--externalize-inline-images");
                args.Add($"--ii-min-bytes=0");
            }

            if (opts.DisableStreamCompression) {
                // Turning off stream compression also fully decodes the streams.
                args.Add($"--compress-streams=n");
                args.Add($"--decode-level=all");
            }

            if (opts.RemoveUnreferencedResources) {
                args.Add($"--remove-unreferenced-resources=auto");
            }

            // alwaays keep the verbose/progress options
            args.Add("--verbose");
            args.Add("--progress");

            // now add input and output paths
            args.Add($"\"{opts.InputPath?.Replace("\"", "\\\"")}\"");
            args.Add($"\"{opts.OutputPath?.Replace("\"", "\\\"")}\"");

            return args.AsReadOnlyArray();
        }

    }
}
