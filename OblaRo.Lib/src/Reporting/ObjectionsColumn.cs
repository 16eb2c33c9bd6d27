namespace OblaRo.Reporting;

using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Utils;

/// <summary>Objections column in exported objection report.</summary>
public class ObjectionsColumn : ObjectionsColumnBase {
    private DesignationPosition _position;
    private bool _allowDuplicateObjections;
    /// <summary>
    /// Minus one stands for no objected-to column chosen yet.
    /// </summary>
    private int _objectionTo = -1;

    public ObjectionsColumn() : base(ObjectionReportColumnType.Objections) {
        PlaintiffFormat = DefaultFormatPlaintiff;
        DefendantFormat = DefaultFormatDefendant;
        // Duplicates are on by default so every objection can line up with its own response.
        AllowDuplicateObjections = true;
    }

    /// <summary>
    /// Copies Position, the objected-to index and the duplicate setting on top of the base fields.
    /// </summary>
    public override void CopyTo(ObjectionReportColumn destination, bool deepCopy = false) {
        base.CopyTo(destination, deepCopy);

        if (destination is ObjectionsColumn destinationType) {
            destinationType.Position = Position;
            destinationType.ObjectingToColumnIndex = ObjectingToColumnIndex;
            destinationType.AllowDuplicateObjections = AllowDuplicateObjections;
        }
    }

    public override ObjectionReportColumn CloneEmpty() => new ObjectionsColumn();

    /// <summary>
    /// The Pltf Obj and Def Obj prefixes are the only difference between the two default formats.
    /// </summary>
    public static string DefaultFormatPlaintiff =>
          $"Re: [<{ObjectionReportFieldType.ObjectionToPgLnRange}>]" + Str.Nl
        + $"Pltf Obj <{ObjectionReportFieldType.Objection}>";

    public static string DefaultFormatDefendant =>
          $"Re: [<{ObjectionReportFieldType.ObjectionToPgLnRange}>]" + Str.Nl
        + $"Def Obj <{ObjectionReportFieldType.Objection}>";

    /// <summary>
    /// Determines whether duplicate objections are allowed.
    /// For example, when there are multiple objections for the same designation,
    /// they are allowed to be exported more than once to align with their responses.
    /// Otherwise, they will be exported once.
    /// </summary>
    public bool AllowDuplicateObjections {
        get => _allowDuplicateObjections;
        set => Notifier.SetProperty(ref _allowDuplicateObjections, value);
    }

    /// <summary>Zero-based index of the column in the array representing the objected to designations.</summary>
    public int ObjectingToColumnIndex {
        get => _objectionTo;
        set => Notifier.SetProperty(ref _objectionTo, value);
    }

    /// <summary>Where to place in each designation table row.</summary>
    public DesignationPosition Position {
        get => _position;
        set => Notifier.SetProperty(ref _position, value);
    }

}
