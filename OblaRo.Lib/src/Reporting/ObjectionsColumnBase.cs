/*
 * Base for the objections, responses and rulings columns. It holds per-party formats and colors, a
 * source file path and a regex, and turns that file into a list of Remark entries plus a list of
 * line errors. FillContent reads the file line by line and matches each line against the regex. It
 * then checks the page-line numbers and the party, and publishes both lists at the end. CopyTo
 * copies the settings but not the parsed Content or Errors, so a copy must run FillContent again.
 */
namespace OblaRo.Reporting;

using System.Text.RegularExpressions;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Utils;
using Colors = OblaRo.Graphics.Colors;

/// <summary>Objection list column base class for objections, responses, and rulings columns.</summary>
public abstract class ObjectionsColumnBase : ObjectionReportColumn {
    private string _plaintiffFormat;
    private string _defendantFormat;
    private Color _plaintiffColor;
    private Color _defendantColor;
    private string _filePath;
    private string _parseExpression;
    /// <summary>
    /// Both lists start as empty arrays, so they are not null before the first FillContent.
    /// </summary>
    private IReadOnlyArray<Remark> _content = ReadOnlyArray<Remark>.Empty;
    private IReadOnlyArray<Remark> _errors = ReadOnlyArray<Remark>.Empty;

    protected ObjectionsColumnBase(ObjectionReportColumnType type) : base(type) {
        // New columns parse tab-separated lines by default; plaintiff text is red and defendant
        // text is blue.
        ParseExpression = ParseExpressionTsv;
        PlaintiffColor = Colors.Red;
        DefendantColor = Colors.Blue;
    }

    public override void CopyTo(ObjectionReportColumn destination, bool deepCopy = false) {
        base.CopyTo(destination, deepCopy);

        if (destination is ObjectionsColumnBase type) {
            type.ParseExpression = ParseExpression;
            type.FilePath = FilePath;
            type.PlaintiffFormat = PlaintiffFormat;
            type.PlaintiffColor = PlaintiffColor;
            type.DefendantFormat = DefendantFormat;
            type.DefendantColor = DefendantColor;
        }
    }

    /// <summary>
    /// Only Content is reset; Errors keeps whatever the last FillContent produced.
    /// </summary>
    public void ClearContent() => Content = ReadOnlyArray<Remark>.Empty;

    public void FillContent() {
        // Both lists are rebuilt from scratch on each call; for a placeholder column the file is
        // not opened and both end up empty.
        var content = new List<Remark>();
        var errors = new List<Remark>();

        if (!IsPlaceholder) {
            string parseExpression = ParseExpression;
            if (string.IsNullOrWhiteSpace(parseExpression)) {
                // A blank setting falls back to the default, which expects seven tab-separated
                // fields: transcript, begin page, begin line, end page, end line, text and party,
                // e.g. "Smith\t12\t3\t12\t9\tLeading\tP".
                parseExpression = ParseExpressionTsv;
            }
            var parser = new Regex(parseExpression);

            // Counts from 1 and is stored on every content and error entry, so each entry can be
            // traced back to its line in the file.
            int sourceLineNumber = 0;

            // The encoding is detected from the file; when detection returns null, the global
            // default is used.
            var encoding = TextEncodingHelper.DetectTextFileEncoding(FilePath) ?? Globals.DefaultEncoding;
            using (var reader = new StreamReader(FilePath, encoding)) {
                while (!reader.EndOfStream) {
                    sourceLineNumber++;
                    string line = reader.ReadLine();
                    var match = parser.Match(line);

                    // A line that does not match is reported only if it contains a tab; tab-free
                    // lines, such as blank ones, are skipped without an error.
                    if (!match.Success) {
                        if (line.Contains('\t')) {
                            string msg = $"Can't parse line.";
                            var error = new Remark {
                                SourceLineNumber = sourceLineNumber,
                                Text = msg
                            };
                            errors.Add(error);
                        }
                    }
                    else if (!int.TryParse(match.Groups["beginPage"].Value, out int beginPage)
                        || !int.TryParse(match.Groups["beginLine"].Value, out int beginLine)
                        || !int.TryParse(match.Groups["endPage"].Value, out int endPage)
                        || !int.TryParse(match.Groups["endLine"].Value, out int endLine)) {
                        // Reached when any page or line group is not an integer, e.g. "x" in the
                        // begin-line field. A custom expression that lacks one of the groups
                        // beginPage, beginLine, endPage or endLine yields an empty value here, so
                        // every line it matches lands in this branch.
                        string msg = $"Invalid page/line range.";
                        var error = new Remark {
                            SourceLineNumber = sourceLineNumber,
                            Text = msg
                        };
                        errors.Add(error);
                    }
                    else {
                        // A missing transcript or text group yields an empty string rather than an
                        // exception.
                        string depositionId = match.Groups["transcript"].Value.Trim();
                        string s = match.Groups["party"].Value?.Trim().Trim('"');
                        // The party check ignores case and surrounding quotes, so P, p and "D" are
                        // accepted; anything else, including an empty value, is recorded as an
                        // error.
                        string partyText = s.ToLower();

                        if (!(partyText.Equals("p") || partyText.Equals("d"))) {
                            string msg = $"Invalid party designation. Must be P for plaintiff or D for defendant.";
                            var error = new Remark {
                                SourceLineNumber = sourceLineNumber,
                                Text = msg
                            };
                            errors.Add(error);
                        }
                        else {
                            var party = partyText == "p" ? Party.Plaintiff : Party.Defendant;
                            var text = match.Groups["text"].Value.Trim();
                            // Quoted fields are unwrapped and doubled quotes collapsed, e.g. "a
                            // ""b"" c" becomes a "b" c.
                            if (depositionId.StartsWith("\"") && depositionId.EndsWith("\"")) {
                                depositionId = depositionId.Trim('"').Replace("\"\"", "\"");
                            }
                            if (text.StartsWith("\"") && text.EndsWith("\"")) {
                                text = text.Trim('"').Replace("\"\"", "\"");
                            }
                            var begin = new PageLine(beginPage, beginLine);
                            var end = new PageLine(endPage, endLine);

                            // A begin that sorts after the end under PageLine's comparison is
                            // logged as an error and the line is dropped; an equal begin and end
                            // pass.
                            if (begin > end) {
                                string msg = $"Invalid page/line range: {begin} to {end}";
                                var error = new Remark {
                                    SourceLineNumber = sourceLineNumber,
                                    Text = msg
                                };
                                errors.Add(error);
                            }
                            else {
                                // A valid line becomes a Remark whose UsageCount starts at 0.
                                var remark = new Remark {
                                    DepositionId = depositionId,
                                    Range = new PageLineRange(
                                        new PageLine(beginPage, beginLine),
                                        new PageLine(endPage, endLine)
                                    ),
                                    Text = text,
                                    Side = party,
                                    SourceLineNumber = sourceLineNumber
                                };
                                content.Add(remark);
                            }
                        }
                    }
                }
            }
        }

        // Both lists are published only after the whole file has been read; if opening or reading
        // throws, the previous Content and Errors stay in place.
        Content = content.AsReadOnlyArray();
        Errors = errors.AsReadOnlyArray();
    }

    /// <summary>Regex expression that parses tab-separated columns.</summary>
    public static string ParseExpressionTsv =>
@"(?<transcript>[\S ]+)\t" +//transcript or session (first item in row)
@"(?<beginPage>[\S]+)\t" +//begin page
@"(?<beginLine>[\S]+)\t" +//begin line
@"(?<endPage>[\S]+)\t" +//end page
@"(?<endLine>[\S]+)\t" +//end line
@"(?<text>[\S ]*)\t" +//objection/response/ruling text
@"(?<party>[\S]+)";   //party - p or d

    /// <summary>Parsed content of the file.</summary>
    public IReadOnlyArray<Remark> Content {
        // Set only by this class tree and bypassing Notifier, so replacing the content raises no
        // change notification.
        get => _content;
        protected set => _content = value;
    }

    /// <summary>Parsed errors of the file.</summary>
    public IReadOnlyArray<Remark> Errors {
        get => _errors;
        protected set => _errors = value;
    }

    /// <summary>Color of text to highlight plaintiff's lines.</summary>
    public Color PlaintiffColor {
        get => _plaintiffColor;
        set => Notifier.SetProperty(ref _plaintiffColor, value);
    }

    /// <summary>Color of text to highlight defendant's lines.</summary>
    public Color DefendantColor {
        get => _defendantColor;
        set => Notifier.SetProperty(ref _defendantColor, value);
    }

    /// <summary>Format used for plaintiff objection statements. Close to the objection text.</summary>
    public string PlaintiffFormat {
        get => _plaintiffFormat;
        set => Notifier.SetProperty(ref _plaintiffFormat, value);
    }

    /// <summary>Format used for defense objection statements. Close to the objection text.</summary>
    public string DefendantFormat {
        get => _defendantFormat;
        set => Notifier.SetProperty(ref _defendantFormat, value);
    }

    /// <summary>
    /// FillContent opens this path directly, so it must name a readable file unless the column is a
    /// placeholder.
    /// </summary>
    public string FilePath {
        get => _filePath;
        set => Notifier.SetProperty(ref _filePath, value);
    }

    /// <summary>
    /// The blank-to-TSV fallback happens in FillContent, so this property can still hold a blank
    /// value.
    /// </summary>
    public string ParseExpression {
        get => _parseExpression;
        set => Notifier.SetProperty(ref _parseExpression, value);
    }
}
