using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using OblaRo.Collections;
using OblaRo.Threading;
using System.Text;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace OblaRo.Media;

/// <summary>
/// A Word (.docx) document read through the Open XML SDK. A reference count controls the file:
/// the first reference opens the package read-only, and the last one closes it and drops what was
/// read. Each reader holds a reference of its own while it reads, so it works with or without one
/// held by the caller.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IWordDocument))]
public class WordDocument : MediaFile, IWordDocument
{
    private readonly ReferenceCounter _referenceCounter;
    private WordprocessingDocument? _document;
    private IReadOnlyArray<WordDocumentSection>? _sections;

    public WordDocument(string path, IMediaContext mediaContext) : base(path, mediaContext)
    {
        _referenceCounter = new
        (
            firstReferenceAddedCallback: OnFirstReferenceAdded,
            lastReferenceRemovedCallback: OnLastReferenceRemoved
        );
    }

    public void AddReference(CancellationToken token = default)
    {
        _referenceCounter.AddReference(token);
    }

    public void RemoveReference()
    {
        _referenceCounter.RemoveReference();
    }

    public IDisposable HoldReference(CancellationToken token = default)
    {
        return _referenceCounter.HoldReference(token);
    }

    public bool TryHoldReferenceIfAny(out IDisposable? held)
    {
        return _referenceCounter.TryHoldReferenceIfAny(out held);
    }

    public IReadOnlyArray<IWordDocumentSection> GetSections(IExecutionStatus status)
    {
        using (HoldReference(status.CancellationToken))
        {
            return ReadSections(status);
        }
    }

    /// <summary>
    /// The body's tables in document order; a table inside a table cell is part of its row.
    /// </summary>
    public IReadOnlyArray<IWordDocumentTable> GetTables(IExecutionStatus status)
    {
        using (HoldReference(status.CancellationToken))
        {
            return ReadSections(status).SelectMany(s => s.Tables).ToReadOnly();
        }
    }

    /// <summary>
    /// The body's paragraphs in document order; paragraphs in table cells are not among them
    /// (they are read through <see cref="GetTables"/>).
    /// </summary>
    public IReadOnlyArray<IWordDocumentParagraph> GetParagraphs(IExecutionStatus status)
    {
        using (HoldReference(status.CancellationToken))
        {
            return ReadSections(status).SelectMany(s => s.Paragraphs).ToReadOnly();
        }
    }

    /// <summary>
    /// Every paragraph of the body, table cells included, in document order, one a line.
    /// </summary>
    public string GetText(IExecutionStatus status)
    {
        using (HoldReference(status.CancellationToken))
        {
            var paragraphs = GetBody().Descendants<W.Paragraph>();
            return string.Join(Environment.NewLine, paragraphs.Select(ReadText));
        }
    }

    /// <summary>
    /// Reads the body once per opening, splitting it into sections where a paragraph carries the
    /// properties of the section it ends; the body's own last section properties end the last one.
    /// </summary>
    private IReadOnlyArray<WordDocumentSection> ReadSections(IExecutionStatus status)
    {
        using (TimedLocker locker = SyncLock.Lock())
        {
            if (_sections is { } read)
            {
                return read;
            }

            var elements = ReadBlocks(GetBody()).ToList();
            var sections = new List<WordDocumentSection>();
            var paragraphs = new List<IWordDocumentParagraph>();
            var tables = new List<IWordDocumentTable>();
            for (int i = 0; i < elements.Count; i++)
            {
                status.ThrowIfCancellationRequested();
                switch (elements[i])
                {
                    case W.Paragraph p:
                        paragraphs.Add(new WordDocumentParagraph { Text = ReadText(p) });
                        if (p.ParagraphProperties?.SectionProperties is null)
                        {
                            break;
                        }

                        sections.Add(new WordDocumentSection { Paragraphs = paragraphs.ToReadOnly(), Tables = tables.ToReadOnly() });
                        paragraphs.Clear();
                        tables.Clear();
                        break;

                    case W.Table t:
                        tables.Add(new WordDocumentTable { Rows = t.Elements<W.TableRow>().Select(ReadRow).ToReadOnly() });
                        break;
                }

                status.SetPercentComplete(i + 1, elements.Count);
            }

            if (paragraphs.Count > 0 || tables.Count > 0 || sections.Count == 0)
            {
                sections.Add(new WordDocumentSection { Paragraphs = paragraphs.ToReadOnly(), Tables = tables.ToReadOnly() });
            }

            return _sections = sections.ToReadOnly();
        }
    }

    /// <summary>
    /// The body's paragraphs and tables, those inside content controls included.
    /// </summary>
    private static IEnumerable<OpenXmlElement> ReadBlocks(OpenXmlElement parent)
    {
        foreach (var element in parent.ChildElements)
        {
            if (element is W.SdtBlock { SdtContentBlock: { } content })
            {
                foreach (var inner in ReadBlocks(content))
                {
                    yield return inner;
                }
            }
            else if (element is W.Paragraph or W.Table)
            {
                yield return element;
            }
        }
    }

    private static IWordDocumentTableRow ReadRow(W.TableRow row)
    {
        var paragraphs = row.Descendants<W.Paragraph>().Select(p => new WordDocumentParagraph { Text = ReadText(p) });
        return new WordDocumentTableRow { Paragraphs = paragraphs.ToReadOnly<IWordDocumentParagraph>() };
    }

    /// <summary>
    /// A paragraph's text as typed: tabs as '\t', line and carriage breaks as '\n'; deleted text
    /// and field codes are left out.
    /// </summary>
    private static string ReadText(W.Paragraph paragraph)
    {
        var text = new StringBuilder();
        foreach (var element in paragraph.Descendants())
        {
            switch (element)
            {
                case W.Text t:
                    text.Append(t.Text);
                    break;
                case W.TabChar:
                    text.Append('\t');
                    break;
                case W.Break:
                case W.CarriageReturn:
                    text.Append('\n');
                    break;
            }
        }

        return text.ToString();
    }

    private W.Body GetBody()
    {
        return _document?.MainDocumentPart?.Document?.Body
            ?? throw new FileFormatException("The Word document has no body.");
    }

    protected void OnFirstReferenceAdded(CancellationToken token)
    {
        VerifyFile(token);
        _document = WordprocessingDocument.Open(Path, false);
    }

    protected void OnLastReferenceRemoved()
    {
        using (TimedLocker locker = SyncLock.Lock())
        {
            var document = _document;
            _document = null;
            _sections = null;
            document?.Dispose();
        }
    }
}
