/*
 * Root of the objection report column types. It holds a fixed column type, a header and a
 * placeholder flag, and Create maps a column type to its concrete class. Subclasses extend CopyTo
 * by calling the base first and then copying their own settings.
 */
namespace OblaRo.Reporting;

using OblaRo.Utils;

public abstract class ObjectionReportColumn : ConstructibleBase<ObjectionReportColumn> {
    private string _header;
    private bool _isPlaceholder;

    protected ObjectionReportColumn(ObjectionReportColumnType type) {
        // The header defaults to the enum name, e.g. "Rulings" for a rulings column; CopyTo later
        // overwrites it, but Type stays as constructed.
        Header = type.ToString();
        Type = type;
    }

    public override void CopyTo(ObjectionReportColumn destination, bool deepCopy = false) {
        destination.Header = Header;
        destination.IsPlaceholder = IsPlaceholder;
    }

    public static ObjectionReportColumn Create(ObjectionReportColumnType type) {
        // Any value other than the five listed types throws ArgumentOutOfRangeException.
        return type switch {
            ObjectionReportColumnType.Designations => new DesignationsColumn(),
            ObjectionReportColumnType.Counters => new CountersColumn(),
            ObjectionReportColumnType.Objections => new ObjectionsColumn(),
            ObjectionReportColumnType.Responses => new ResponsesColumn(),
            ObjectionReportColumnType.Rulings => new RulingsColumn(),
            _ => throw new ArgumentOutOfRangeException(nameof(type))
        };
    }

    public ObjectionReportColumnType Type { get; }

    public string Header {
        get => _header;
        set => Notifier.SetProperty(ref _header, value);
    }

    /// <summary>
    /// There must always be a column, but it need not have any content.
    /// In such case a placeholder indicates where to include report content.
    /// </summary>
    public bool IsPlaceholder {
        get => _isPlaceholder;
        set => Notifier.SetProperty(ref _isPlaceholder, value);
    }
}
