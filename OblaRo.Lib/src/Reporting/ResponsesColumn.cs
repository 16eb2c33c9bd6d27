/*
 * Responses column. It sets its own plaintiff and defendant formats and keeps the zero-based index
 * of the column holding the objections being answered; the index is -1 until it is set.
 */
namespace OblaRo.Reporting;

using OblaRo.Collections;
using OblaRo.Utils;

/// <summary>Responses column in exported objection report.</summary>
public class ResponsesColumn : ObjectionsColumnBase {
    private int _respondingTo = -1;

    public ResponsesColumn() : base(ObjectionReportColumnType.Responses) {
        PlaintiffFormat = DefaultFormatPlaintiff;
        DefendantFormat = DefaultFormatDefendant;
    }

    public override ObjectionReportColumn CloneEmpty() => new ResponsesColumn();

    public override void CopyTo(ObjectionReportColumn destination, bool deepCopy = false) {
        base.CopyTo(destination, deepCopy);

        // The index is copied only onto another ResponsesColumn, after the base has copied the
        // shared parsing, file, format and color settings.
        if (destination is ResponsesColumn destinationType) {
            destinationType.RespondingToColumnIndex = RespondingToColumnIndex;
        }
    }

    /// <summary>
    /// The two defaults share the range line and differ only in the "Pltf Resp" or "Def Resp"
    /// prefix before the Response field.
    /// </summary>
    public static string DefaultFormatPlaintiff =>
          $"Re: [<{ObjectionReportFieldType.ResponseToPgLnRange}>]" + Str.Nl
        + $"Pltf Resp <{ObjectionReportFieldType.Response}>";

    public static string DefaultFormatDefendant =>
          $"Re: [<{ObjectionReportFieldType.ResponseToPgLnRange}>]" + Str.Nl
        + $"Def Resp <{ObjectionReportFieldType.Response}>";

    /// <summary>Zero-based index of the column in the array representing the responded to Objections.</summary>
    public int RespondingToColumnIndex {
        get => _respondingTo;
        set => Notifier.SetProperty(ref _respondingTo, value);
    }
}
