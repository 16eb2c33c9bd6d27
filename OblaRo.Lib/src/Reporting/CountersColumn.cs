/*
 * Configures the counter-designation column of an objection report. On top of the highlighter ids
 * it inherits, it keeps a display format, a file path and a row position, and each setter raises
 * change notification through Notifier. CopyTo and CloneEmpty let a caller make a fresh column and
 * copy these settings onto it.
 */
namespace OblaRo.Reporting;

using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Utils;

/// <summary>Counter(s) column in exported objection report.</summary>
public class CountersColumn : DesignationsColumnBase {
    private string _format;
    private string _filePath;
    private DesignationPosition _position;

    public CountersColumn()
        : base(ObjectionReportColumnType.Counters) {

        // A new column starts with two lines: "In Response To" followed by the CounterToPgLnRange
        // field, then the Counter field.
        Format = DefaultFormat;
    }

    public override void CopyTo(ObjectionReportColumn destination, bool deepCopy = false) {
        base.CopyTo(destination, deepCopy);

        // These three settings are copied only when the destination is also a CountersColumn; any
        // other destination gets just the base settings.
        if (destination is CountersColumn destinationType) {
            destinationType.FilePath = FilePath;
            destinationType.Format = Format;
            destinationType.Position = Position;
        }
    }

    public override ObjectionReportColumn CloneEmpty() => new CountersColumn();

    public static string DefaultFormat =>
          $"In Response To <{ObjectionReportFieldType.CounterToPgLnRange}>" + Str.Nl
        + $"<{ObjectionReportFieldType.Counter}>";

    /// <summary>Where to place in each designation table row.</summary>
    public DesignationPosition Position {
        get => _position;
        set => Notifier.SetProperty(ref _position, value);
    }

    /// <summary>Format used to display the counter-designation row.</summary>
    public string Format {
        get => _format;
        set => Notifier.SetProperty(ref _format, value);
    }

    public string FilePath {
        get => _filePath;
        set => Notifier.SetProperty(ref _filePath, value);
    }

}
