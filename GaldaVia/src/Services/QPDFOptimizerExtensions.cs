/*
 * Turns the boolean options of PdfOptimizerParameters into qpdf command-line switches, then adds
 * the fixed verbose and progress flags and the quoted input and output paths.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Media;
using System.Collections.Generic;

namespace OblaRo.Services;

public static class QPDFOptimizerExtensions
{
  public static IReadOnlyArray<string> ToArguments(this PdfOptimizerParameters opts)
  {
    var list = new List<string>();

    if (opts.Linearize)
    {
      list.Add("--linearize");
    }

    if (opts.DisableObjectStreams)
    {
      list.Add("--object-streams=disable");
    }

    if (opts.CoalescePageContents)
    {
      list.Add("--coalesce-contents");
    }

    if (opts.FlattenAnnotations)
    {
      list.Add("--flatten-annotations=screen");
    }

    // Inverted: a true AutoRecover adds nothing, a false one adds the suppress switch.
    if (!opts.AutoRecover)
    {
      list.Add("--suppress-recovery");
    }

    if (opts.OptimizeImages)
    {
      list.Add("--optimize-images");
      // Zero thresholds make every image and inline image a candidate, however small.
      list.Add("--oi-min-width=0");
      list.Add("--oi-min-height=0");
      list.Add("--oi-min-area=0");
      list.Add("--externalize-inline-images");
      list.Add("--ii-min-bytes=0");
    }

    if (opts.DisableStreamCompression)
    {
      list.Add("--compress-streams=n");
      list.Add("--decode-level=all");
    }

    if (opts.RemoveUnreferencedResources)
    {
      list.Add("--remove-unreferenced-resources=auto");
    }

    list.Add("--verbose");
    list.Add("--progress");
    // Input must come before output; the quotes keep a path with spaces as one argument.
    list.Add($"\"{opts.InputPath}\"");
    list.Add($"\"{opts.OutputPath}\"");

    return list.AsReadOnlyArray();
  }
}
