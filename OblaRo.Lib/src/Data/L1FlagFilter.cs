/*
 * Matches L1 media on the Flags field. A record's value is whether its Flags equals Flag exactly,
 * and IsMatch compares that with HasFlag. The same test is written as a data expression; e.g. a
 * flag whose integer value is 4 with HasFlag false gives Flags<>4.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public class L1FlagFilter : IRecordFilter
{
  #region Properties

  public bool HasFlag { get; set; }

  public L1Flags Flag { get; set; }

  public bool ExcludesAllRecords => false;

  #endregion Properties

  #region Methods

  public virtual IRecordFilter Clone() => new L1FlagFilter(this.Flag, this.HasFlag);

  /// <summary>
  /// Records that are not IL1Media never match, whatever HasFlag is, because TryGetRecordValue
  /// fails first.
  /// </summary>
  public bool IsMatch(IRecord record) => this.TryGetRecordValue(record, out bool v) && v == this.HasFlag;

  /// <summary>
  /// Calls GetGenericTypeDefinition only when the source type is generic.
  /// </summary>
  public virtual bool IsValidForSource(IRecordSource source) => (source.GetType().IsGenericType && source.GetType().GetGenericTypeDefinition() == typeof(L1MediaSource<>));

  public bool TryGetRecordValue(IRecord record, out bool recordValue)
  {
    if (record is not IL1Media l)
    {
      recordValue = default;
      return false;
    }
    recordValue = l.Flags == this.Flag;
    return true;
  }

  public string ToDataExpression(IDataExpressionProvider exp) => $"Flags{(this.HasFlag ? "=" : "<>")}{(int)this.Flag}";

  #endregion Methods

  #region Constructors

  public L1FlagFilter(L1Flags flag, bool hasFlag = true)
  {
    this.HasFlag = hasFlag;
    this.Flag = flag;
  }

  #endregion Constructors
}
