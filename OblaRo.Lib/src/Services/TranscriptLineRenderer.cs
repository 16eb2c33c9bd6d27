using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using SkiaSharp;
using System.Threading.Tasks;

namespace OblaRo.Services;

/// <summary>
/// Draws a designation scene's transcript lines into a PNG: the lines whose video time falls in
/// the range, one under another, each headed by its page:line when the settings include them, in
/// the settings' text style on their background, wrapped before maxTextX. Sizes are in the
/// settings' units, multiplied by resolutionScale.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ITranscriptLineRenderer))]
public class TranscriptLineRenderer : ITranscriptLineRenderer
{
    private readonly ICaseContextSource _caseSource;

    public TranscriptLineRenderer(ICaseContextSource caseSource)
    {
        _caseSource = caseSource;
    }

    public async Task Write(ISceneRecord designationScene, TimeRange range, string outputPath, float width, float maxTextX, float resolutionScale, ScrollingTextSettings settings, IExecutionStatus status)
    {
        if (!_caseSource.TryHold(out var caseContext))
        {
            throw new InvalidOperationException("No case is open.");
        }

        using (caseContext)
        {
            // The scene's designation, and its deposition's transcript, are read through the case
            // when the records came without them.
            await caseContext!.Repository.Read(async r =>
            {
                if (designationScene.Attachment is null)
                {
                    await r.LoadAssociatedRecords(new IRecord[] { designationScene });
                }

                if ((designationScene.Attachment as Designation)?.Parent?.Parent is { Transcript: null } deposition)
                {
                    await r.LoadAssociatedRecords(new IRecord[] { deposition });
                }
            }, status.CancellationToken);

            var designation = designationScene.Attachment as Designation
                ?? throw new ArgumentException("The scene has no designation.", nameof(designationScene));

            // As the closed captions take them: a line counts from its start to its stop.
            var lines = designation.GetDesignationLines()
                .Where(l => l.VideoStopTime > range.Begin && l.VideoStartTime < range.End)
                .ToList();

            Draw(lines, outputPath, width, maxTextX, resolutionScale, settings, status);
        }
    }

    private static void Draw(IReadOnlyList<TranscriptLine> lines, string outputPath, float width, float maxTextX, float scale, ScrollingTextSettings settings, IExecutionStatus status)
    {
        var style = settings.TextStyle;
        var format = style.Format ?? new TextFormat();
        var fontStyle = new SKFontStyle((int)format.Weight, (int)SKFontStyleWidth.Normal,
            format.IsItalic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
        using var typeface = SKTypeface.FromFamilyName(format.FontFamily, fontStyle);
        using var font = new SKFont(typeface, format.FontSize * scale);
        var lineHeight = font.Spacing * settings.LineSpacing;
        var padding = settings.Padding;

        // The text column starts past the widest page:line and the gap after it.
        var left = padding.Left * scale;
        var textLeft = left;
        if (settings.IncludePageLines && lines.Count > 0)
        {
            textLeft += lines.Max(l => font.MeasureText(l.PageLine.ToString())) + settings.PageLineGapWidth * scale;
        }

        var rows = new List<(string? PageLine, string Text)>();
        for (int i = 0; i < lines.Count; i++)
        {
            status.ThrowIfCancellationRequested();
            var pageLine = settings.IncludePageLines ? lines[i].PageLine.ToString() : null;
            foreach (var text in Wrap(lines[i].PrefixedText, font, maxTextX * scale - textLeft))
            {
                rows.Add((pageLine, text));
                pageLine = null;
            }

            status.SetPercentComplete(i + 1, lines.Count);
        }

        var imageWidth = Math.Max(1, (int)Math.Ceiling(width * scale));
        var imageHeight = Math.Max(1, (int)Math.Ceiling((padding.Top + padding.Bottom) * scale + rows.Count * lineHeight));
        using var bitmap = new SKBitmap(imageWidth, imageHeight);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(settings.BackgroundFill?.PredominantColor is { } background ? background.ToSKColor() : SKColors.Transparent);
            using var paint = new SKPaint { Color = (style.Fill?.PredominantColor ?? new Color(0xff, 0, 0, 0)).ToSKColor(), IsAntialias = true };
            // Skia's ascent is negative: the first baseline lies that far below the top padding.
            var baseline = padding.Top * scale - font.Metrics.Ascent;
            foreach (var (pageLine, text) in rows)
            {
                if (pageLine is not null)
                {
                    canvas.DrawText(pageLine, left, baseline, SKTextAlign.Left, font, paint);
                }

                canvas.DrawText(text, textLeft, baseline, SKTextAlign.Left, font, paint);
                baseline += lineHeight;
            }
        }

        var folder = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = File.Create(outputPath);
        data.SaveTo(stream);
    }

    /// <summary>
    /// Breaks the text between words so each piece fits the width; a word wider than the width
    /// keeps a piece of its own.
    /// </summary>
    private static IEnumerable<string> Wrap(string text, SKFont font, float maxWidth)
    {
        var piece = string.Empty;
        foreach (var word in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var longer = piece.Length == 0 ? word : piece + " " + word;
            if (piece.Length > 0 && font.MeasureText(longer) > maxWidth)
            {
                yield return piece;
                longer = word;
            }

            piece = longer;
        }

        yield return piece;
    }
}
