using iTextSharp.text;
using iTextSharp.text.pdf;
using OblaRo.Commands;
using OblaRo.Media;
using OblaRo.Threading;

namespace OblaRo.Services;

/// <summary>
/// Writes the hotkey guide through iTextSharp: a title, then for each command category, in the
/// order the Hotkeys preferences show them, a table of the commands that have a hotkey, by name,
/// with the hotkey in effect. The status is checked for cancellation before each category, and its
/// progress moves by an equal share per category.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IHotkeyCardGenerator))]
public class TextSharpHotkeyCardGenerator : IHotkeyCardGenerator
{
    /// <summary>
    /// The order of the Hotkeys preferences' lists.
    /// </summary>
    private static readonly CommandCategory[] Categories =
    {
        CommandCategory.General, CommandCategory.Annotation, CommandCategory.Presentation,
        CommandCategory.Media, CommandCategory.Designations, CommandCategory.Playback
    };

    private readonly ICommandManager _commandManager;

    public TextSharpHotkeyCardGenerator(ICommandManager commandManager)
    {
        _commandManager = commandManager;
    }

    public void Generate(string outputPdfPath, IExecutionStatus status)
    {
        var commands = _commandManager.Commands.All
            .Where(c => c.HasHotkey)
            .OrderBy(c => c.DisplayName)
            .ToLookup(c => c.Category);
        float progressEach = 1f / Categories.Length;

        var helvetica = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
        var bold = BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, BaseFont.CP1252, false);
        // Keys Helvetica has no glyph for (the arrow keys) are written in the Symbol font.
        var keys = new FontSelector();
        keys.AddFont(new Font(helvetica, 10));
        keys.AddFont(new Font(BaseFont.CreateFont(BaseFont.SYMBOL, BaseFont.SYMBOL, false), 10));

        try
        {
            using var output = new FileStream(outputPdfPath, FileMode.Create);
            var document = new Document(PageSize.Letter, 54, 54, 54, 54);
            PdfWriter.GetInstance(document, output);
            document.Open();
            document.Add(new Paragraph("Hotkey Guide", new Font(bold, 18)) { SpacingAfter = 6 });

            foreach (var category in Categories)
            {
                status.ThrowIfCancellationRequested();

                if (commands.Contains(category))
                {
                    document.Add(new Paragraph(category.ToString(), new Font(bold, 13)) { SpacingBefore = 12, SpacingAfter = 4 });

                    var table = new PdfPTable(2) { WidthPercentage = 100, HeaderRows = 1 };
                    table.SetWidths(new[] { 3f, 1f });
                    table.AddCell(new PdfPCell(new Phrase("Command", new Font(bold, 10))) { GrayFill = 0.85f });
                    table.AddCell(new PdfPCell(new Phrase("Hotkey", new Font(bold, 10))) { GrayFill = 0.85f });
                    foreach (var command in commands[category])
                    {
                        table.AddCell(new Phrase(command.DisplayName, new Font(helvetica, 10)));
                        table.AddCell(keys.Process(command.Hotkey!.DisplayName));
                    }
                    document.Add(table);
                }

                status.PercentComplete += progressEach;
            }

            document.Close();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            PdfExceptionHelper.HandleException(ex);
        }
    }
}
