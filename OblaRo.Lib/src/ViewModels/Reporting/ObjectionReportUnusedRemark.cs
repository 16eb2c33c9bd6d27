/*
 * Describes a remark from an objections, responses or rulings file that could not be matched. It
 * exposes the remark as a text-file status with a message, source line number, and the column's
 * file name and path.
 */
using System;
using System.IO;
using OblaRo.IO;
using OblaRo.Reporting;

namespace OblaRo.ViewModels.Reporting;

public class ObjectionReportUnusedRemark : ITextFileStatus
{
    public ObjectionReportUnusedRemark(Remark remark, ObjectionsColumnBase column)
    {
        Remark = remark;
        Column = column;
    }

    public override string ToString()
    {
        PageLineRange range = Remark.Range;

        // A remark with no page-line range is shown as its own text.
        if (range.IsEmpty)
            return Remark.Text;

        // Objections point at designations, while responses and rulings point at objections; any
        // other column type throws.
        string prefix = Column switch
        {
            ObjectionsColumn => "Designation",
            ResponsesColumn or RulingsColumn => "Objection",
            _ => throw new ArgumentOutOfRangeException()
        };

        return $"{prefix} not found: {Remark.Range} ({Remark.DepositionId})";
    }

    public bool IsObjection => Column is ObjectionsColumn;
    public bool IsResponse => Column is ResponsesColumn;
    public bool IsRuling => Column is RulingsColumn;

    public ObjectionsColumnBase Column { get; }
    public Remark Remark { get; }

    public int? LineNumber => Remark?.SourceLineNumber;

    /// <summary>
    /// Summary and Message both return the text built by ToString.
    /// </summary>
    public string Summary => ToString();

    public string Message => ToString();

    public string Filename
    {
        get
        {
            string? path = Column?.FilePath;

            // A column or path that is null yields an empty file name instead of calling
            // GetFileName.
            if (path is null)
                return string.Empty;

            return System.IO.Path.GetFileName(path);
        }
    }

    public string Path => Column?.FilePath ?? string.Empty;
}
