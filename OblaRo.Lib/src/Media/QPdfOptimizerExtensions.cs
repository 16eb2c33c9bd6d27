/*
 * Translates optimizer parameters into a qpdf argument list. Each enabled flag adds its option,
 * followed by verbosity options and the quoted input and output paths.
 */
using OblaRo.Collections;

namespace OblaRo.Media;

public static class QPDFOptimizerExtensions
{
    public static IReadOnlyArray<string> ToArguments(this PdfOptimizerParameters opts)
    {
        var args = new List<string>();

        if (opts.Linearize)
        {
            args.Add("--linearize");
        }

        if (opts.DisableObjectStreams)
        {
            args.Add("--object-streams=disable");
        }

        if (opts.CoalescePageContents)
        {
            args.Add("--coalesce-contents");
        }

        if (opts.FlattenAnnotations)
        {
            args.Add("--flatten-annotations=screen");
        }

        // Unlike the other flags this one is inverted: recovery is suppressed unless AutoRecover
        // is set.
        if (!opts.AutoRecover)
        {
            args.Add("--suppress-recovery");
        }

        // Zero minimums make every image and inline image eligible, not only large ones.
        if (opts.OptimizeImages)
        {
            args.Add("--optimize-images");
            args.Add("--oi-min-width=0");
            args.Add("--oi-min-height=0");
            args.Add("--oi-min-area=0");
            args.Add("--externalize-inline-images");
            args.Add("--ii-min-bytes=0");
        }

        if (opts.DisableStreamCompression)
        {
            args.Add("--compress-streams=n");
            args.Add("--decode-level=all");
        }

        if (opts.RemoveUnreferencedResources)
        {
            args.Add("--remove-unreferenced-resources=auto");
        }

        // The two paths are added last, input before output.
        args.Add("--verbose");
        args.Add("--progress");
        // Quotes keep a path with spaces as one argument once the list is joined with spaces.
        args.Add("\"" + opts.InputFilePath + "\"");
        args.Add("\"" + opts.OutputFilePath + "\"");

        return args.AsReadOnlyArray();
    }
}
