/*
 * Rulings column. It sets its formats and keeps the zero-based index of the column holding the
 * objections being ruled on, starting at -1.
 */
namespace OblaRo.Reporting;

using OblaRo.Collections;
using OblaRo.Utils;

/// <summary>Rulings column in exported objection report.</summary>
public class RulingsColumn : ObjectionsColumnBase {
    private int _rulingOn = -1;

    public RulingsColumn() : base(ObjectionReportColumnType.Rulings) {
        PlaintiffFormat = DefaultFormatPlaintiff;
        DefendantFormat = DefaultFormatDefendant;
    }

    public override ObjectionReportColumn CloneEmpty() => new RulingsColumn();

    public override void CopyTo(ObjectionReportColumn destination, bool deepCopy = false) {
        base.CopyTo(destination, deepCopy);

        // The index is copied only onto another RulingsColumn, after the base has copied the
        // parsing, file, format and color settings.
        if (destination is RulingsColumn destinationType) {
            destinationType.RulingOnColumnIndex = RulingOnColumnIndex;
        }
    }

    /// <summary>
    /// Unlike the objections and responses defaults, the plaintiff and defendant texts here are
    /// identical, with no party prefix before the Ruling field.
    /// </summary>
    public static string DefaultFormatPlaintiff =>
          $"Re: [<{ObjectionReportFieldType.RulingOnPgLnRange}>]" + Str.Nl
        + $"<{ObjectionReportFieldType.Ruling}>";

    public static string DefaultFormatDefendant =>
          $"Re: [<{ObjectionReportFieldType.RulingOnPgLnRange}>]" + Str.Nl
        + $"<{ObjectionReportFieldType.Ruling}>";
    /// <summary>Zero-based index of the column in the array representing the ruled-on Objections.</summary>
    public int RulingOnColumnIndex {
        get => _rulingOn;
        set => Notifier.SetProperty(ref _rulingOn, value);
    }
}
