/*
 * L1FlagFilter fixed to the IsHidden flag. IsHidden is another name for HasFlag, so setting it
 * changes which records match.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public class L1IsHiddenFilter : L1FlagFilter
{
  #region Properties

  public bool IsHidden
  {
    get => this.HasFlag;
    set => this.HasFlag = value;
  }

  #endregion Properties

  #region Methods

  public override IRecordFilter Clone() => new L1IsHiddenFilter(this.IsHidden);

  #endregion Methods

  #region Constructors

  public L1IsHiddenFilter(bool isHidden = true) : base(L1Flags.IsHidden, isHidden) { }

  #endregion Constructors
}
