/*
 * Filters highlighter records on the GroupId column by a set of integer group ids. Records that
 * are not Highlighter give no value. The enum constructor converts each HighlighterGroup to its
 * integer value and then delegates to the integer constructor.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public class HighlighterGroupInFilter : IntegerInRecordFilter
{
  #region Methods

  public override IRecordFilter Clone() => new HighlighterGroupInFilter(Values.ToArray());

  public override bool TryGetRecordValue(IRecord record, out int recordValue)
  {
    if (record is not Highlighter h)
    {
      recordValue = default;
      return false;
    }
    recordValue = (int)h.Group;
    return true;
  }

  public override bool IsValidForSource(IRecordSource source) => source.IsSourceForType<Highlighter>();

  #endregion Methods

  #region Constructors

  public HighlighterGroupInFilter(params HighlighterGroup[] groups) : this(groups.Cast<int>().ToArray()) { }

  public HighlighterGroupInFilter(params int[] groupIds) : base("GroupId", groupIds.Cast<int>().ToArray()) { }

  #endregion Constructors
}
