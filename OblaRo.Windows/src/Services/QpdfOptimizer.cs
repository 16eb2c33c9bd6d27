/*
 * Rewrites a PDF by running the external qpdf executable. ToArguments turns the
 * PdfOptimizerParameters flags into a qpdf command line that ends with the quoted input and output
 * paths. Optimize checks that the input exists, unloads and deletes any existing output, and then
 * calls RunQpdf. RunQpdf starts the process, collects its stdout and stderr, polls once a second
 * until it exits, and turns exit codes into exceptions. The running Process is kept in a field so
 * that cancellation and disposal can kill it. RasterizePdf renders each page to an image and
 * rebuilds the PDF from those images in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Utils;
using static OblaRo.LogAspect;
using static OblaRo.ServiceRegistrationAttribute;

namespace OblaRo.Windows.Services
{
    public static class QPDFOptimizerExtensions
    {
        /// <summary>
        /// Flags come first and the two positional paths come last. For example, if only Linearize
        /// is set and AutoRecover is true, the result is --linearize --verbose --progress "in.pdf"
        /// "out.pdf".
        /// </summary>
        public static IReadOnlyArray<string> ToArguments(this PdfOptimizerParameters opts)
        {
            List<string> args = new List<string>();
            if (opts.Linearize) args.Add("--linearize");
            if (opts.DisableObjectStreams) args.Add("--object-streams=disable");
            if (opts.CoalescePageContents) args.Add("--coalesce-contents");
            if (opts.FlattenAnnotations) args.Add("--flatten-annotations=screen");
            // The flag is inverted: recovery is suppressed only when AutoRecover is false.
            if (!opts.AutoRecover) args.Add("--suppress-recovery");
            if (opts.OptimizeImages)
            {
                args.Add("--optimize-images");
                // The zero minimums remove every size floor, so no image is skipped for being
                // small.
                args.Add("--oi-min-width=0");
                args.Add("--oi-min-height=0");
                args.Add("--oi-min-area=0");
                args.Add("--externalize-inline-images");
                args.Add("--ii-min-bytes=0");
            }
            if (opts.DisableStreamCompression)
            {
                // Output streams are written uncompressed, and every filter is decoded.
                args.Add("--compress-streams=n");
                args.Add("--decode-level=all");
            }
            if (opts.RemoveUnreferencedResources)
            {
                args.Add("--remove-unreferenced-resources=auto");
            }
            // These are added on every call, so the output handlers in RunQpdf always have lines
            // to record for error messages.
            args.Add("--verbose");
            args.Add("--progress");
            // The paths are quoted because GenerateStartInfo joins all arguments into one
            // space-separated string, and a path that contains spaces would otherwise split.
            args.Add("\"" + opts.InputPath + "\"");
            args.Add("\"" + opts.OutputPath + "\"");
            return args.AsReadOnlyArray();
        }
    }


    /// <summary>
    /// A transient registration gives each consumer its own instance, so the _qpdfProcess field
    /// tracks one run per instance.
    /// </summary>
    [OblaRo.ServiceRegistrationAttribute(instanceScope: transient, typeof(IPdfOptimizer))]
    public class QpdfOptimizer : ServiceBase, IPdfOptimizer
    {
        public QpdfOptimizer(IMediaContext mediaContext, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
        {
            // This relative path is resolved against the application's current directory, both by
            // the File.Exists check and when the process starts.
            _qpdfExePath = "./Libraries/qpdf-x64/qpdf.exe";
            MediaContext = mediaContext;
        }

        public Task Optimize(string inputPdfPath, string outputPdfPath, IExecutionStatus status)
        {
            // This overload uses default values for every option except the two paths.
            return Optimize(new PdfOptimizerParameters
            {
                InputPath = inputPdfPath,
                OutputPath = outputPdfPath
            }, status);
        }

        public async Task Optimize(PdfOptimizerParameters parameters, IExecutionStatus status)
        {
            var sourcePath = parameters.InputPath;
            if (!File.Exists(sourcePath)) throw new FileNotFoundException("Input file not found", parameters.InputPath);

            var destPath = parameters.OutputPath;
            // An existing output is first awaited out of the media context and only then deleted.
            if (File.Exists(destPath))
            {
                await MediaContext.UnloadMedia(destPath);
                File.Delete(destPath);
            }

            // The result of GetFirstAvailableFilePath is what the existence check below looks for.
            destPath = OblaRoContext.FileManager.GetFirstAvailableFilePath(destPath);
            await RunQpdf(parameters, destPath, status);

            // Exit codes 0, 1 and 3 all return from RunQpdf without throwing, so this check
            // catches a run that ended without producing the file.
            if (!File.Exists(destPath))
                throw new Exception("Failed to save optimized PDF");
        }

        protected override async ValueTask DisposeAsyncCore()
        {
            // The base disposal runs first, and then any qpdf process that is still running is
            // killed.
            await base.DisposeAsyncCore();
            await ProcessHelper.KillWithRetries(_qpdfProcess);
            _qpdfProcess = null;
        }

        private void KillQpdfProcess()
        {
            // The kill task is discarded so that the synchronous output event handlers can start a
            // kill without awaiting it.
            _ = ProcessHelper.KillWithRetries(_qpdfProcess).HandleFaulted();
        }

        private ProcessStartInfo GenerateStartInfo(PdfOptimizerParameters parameters, string outputPath)
        {
            string arguments = parameters.ToArguments().Join(" ");
            // The WorkingDirectory below is the temp folder, so relative input or output paths in
            // the arguments resolve there and not against the application's directory.
            if (!File.Exists(_qpdfExePath)) throw new InvalidOperationException("Can't locate qpdf.");
            return new ProcessStartInfo
            {
                Arguments = arguments,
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
            // Each line is inserted at index 0, so receivedMessagesLog[0] is always the most
            // recent line from either stream.
            var receivedMessagesLog = new List<string>();
            var processStartInfo = GenerateStartInfo(parameters, outputPath);
            CancellationToken token = status.CancellationToken;

            Log.Info($"Begin qpdf process. Arguments: '{processStartInfo.Arguments}' ({this})");
            try
            {
                _qpdfProcess = Process.Start(processStartInfo);
                // The using disposes the Process on every exit path, but the field still refers to
                // it afterwards.
                using (_qpdfProcess)
                {
                    if (_qpdfProcess == null)
                        throw new InvalidOperationException("Qpdf process is not running.");

                    // Read output.
                    _qpdfProcess.OutputDataReceived += (sender, received) =>
                    {
                        // Cancellation is checked on every output line as well as in the polling
                        // loop, so a process that writes output is killed without waiting for the
                        // next one-second tick.
                        if (token.IsCancellationRequested) KillQpdfProcess();
                        if (received.Data == null) return;
                        receivedMessagesLog.Insert(0, received.Data);
                    };
                    _qpdfProcess.ErrorDataReceived += (sender, received) =>
                    {
                        if (token.IsCancellationRequested) KillQpdfProcess();
                        if (received.Data == null) return;
                        receivedMessagesLog.Insert(0, received.Data);
                    };

                    // Both redirected streams are read asynchronously, so neither pipe can fill up
                    // and stall qpdf.
                    _qpdfProcess.BeginErrorReadLine();
                    _qpdfProcess.BeginOutputReadLine();

                    // The loop polls once per second, so a cancellation can take up to about a
                    // second to act. After a kill, HasExited becomes true and the loop ends.
                    while (!_qpdfProcess.HasExited)
                    {
                        if (token.IsCancellationRequested)
                            await ProcessHelper.KillWithRetries(_qpdfProcess);
                        await Task.Delay(1000);
                    }

                    // After HasExited, the parameterless WaitForExit also waits for the
                    // asynchronous stream handlers to receive end-of-stream, so the message log is
                    // complete before it is read.
                    _qpdfProcess.WaitForExit();
                    // Any exit code other than these two, this specific failure code, and 3
                    // throws. Exit code 3 falls through both checks below and returns normally.
                    if (_qpdfProcess.ExitCode == 0 || _qpdfProcess.ExitCode == 1) return;

                    // A cancelled run surfaces as OperationCanceledException rather than an
                    // optimization error.
                    token.ThrowIfCancellationRequested();
                    // This code gets a generic message instead of the last output line. The catch
                    // below then wraps it again with the same text.
                    if (_qpdfProcess.ExitCode == -1073741571) throw new Exception("Optimization failed due to an unknown problem.");
                    // The message is the exit code followed by the newest output line, for example
                    // "2: <last line>".
                    if (_qpdfProcess.ExitCode != 3) throw new Exception($"{_qpdfProcess.ExitCode}: {receivedMessagesLog[0]}");
                }
            }
            catch (Exception ex) when (ex.Message.EndsWith("xref not found"))
            {
                throw new Exception("Failed to locate the cross-reference table within the PDF.", ex);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                throw new Exception("Optimization failed due to an unknown problem.", ex);
            }
            finally
            {
                Log.Info($"End qpdf process. ({this})");
            }
        }

        private async Task RasterizePdf(string pdfPath, IExecutionStatus s)
        {
            var doc = MediaContext.MediaProvider.GetPdfDocument(pdfPath);
            var pageCount = doc.GetPageCount();
            var imagePaths = new string[pageCount];

            using (var temp = new TempFolder(MediaContext.FileManager))
            {
                // Rasterize all of our PDF pages into their own images.
                using (doc.HoldReference())
                {
                    // Progress is split so that page rendering takes 70 percent and PDF building
                    // takes 30 percent.
                    var pageProgress = s.ToRange(0.7f);
                    // Each page adds this share of the rendering range. With 4 pages, each adds
                    // 0.25. With 0 pages the loop body never runs.
                    var pageEach = 1f / pageCount;
                    var parallelPageProgress = 0f;

                    // Each image path is stored at its page index, so imagePaths keeps page order
                    // even though pages render in parallel.
                    Parallel.For(0, pageCount, i =>
                    {
                        var imageName = $"{i}.png";
                        var outPath = Path.Combine(temp.Path, imageName);
                        var pdfPage = doc.GetPage(i + 1); // pdf pages are 1 indexed
                        pdfPage.Save(outPath);
                        imagePaths[i] = outPath;

                        pageProgress.PercentComplete = (parallelPageProgress += pageEach);
                    });
                }

                // Recompile our images into their own
                var newFilePath = Path.ChangeExtension(pdfPath, ".rasterizing.pdf");
                // A free file name is picked so that building the new PDF never overwrites an
                // existing file.
                newFilePath = MediaContext.FileManager.GetFirstAvailableFilePath(newFilePath);

                var builderProgress = s.ToRange(0.3f);
                MediaContext.PdfBuilder.Generate(imagePaths, newFilePath, builderProgress);
                await Task.Delay(1000);

                // The original is moved aside, the rebuilt file takes its path, and only then is
                // the original deleted, so the PDF path never points at a missing file between the
                // two moves.
                var oldFilePath = Path.ChangeExtension(pdfPath, ".old");
                oldFilePath = MediaContext.FileManager.GetFirstAvailableFilePath(oldFilePath);
                File.Move(pdfPath, oldFilePath);
                File.Move(newFilePath, pdfPath);
                File.Delete(oldFilePath);
                // temp files removed via dispose
            }
        }

        public IMediaContext MediaContext { get; }

        private readonly string _qpdfExePath;
        private Process _qpdfProcess;
    }
}
