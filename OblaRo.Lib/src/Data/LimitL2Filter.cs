/*
 * Selects Limit rows at the L2 level for a set of L2 ids. A row matches only when its L2Id is
 * listed and its L3Id is 0, and the data expression adds the same L3Id=0 condition, so in-memory
 * and query results agree.
 */
using System.Collections.Generic;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class LimitL2Filter : IRecordFilter
{
    public List<int> L2Ids { get; } = [];
    
    public LimitL2Filter (int l2Id)
    {
        L2Ids.Add(l2Id);
    }
    
    public LimitL2Filter (IReadOnlyList<int> l2Ids)
    {
        L2Ids.AddRange(l2Ids);
    }
    
    /// <summary>
    /// The spread builds a new list, so changing the clone's ids leaves this filter untouched.
    /// </summary>
    public IRecordFilter Clone ()
    => new LimitL2Filter([ .. L2Ids ]);
    
    public bool IsMatch (IRecord record)
    {
        if (record is not Limit limit)
        {
            return false;
        }
        
        return L2Ids.Contains(limit.L2Id) && limit.L3Id == 0;
    }
    
    public string ToDataExpression (IDataExpressionProvider exp)
    => exp.FilterNumericEqualsAny(nameof(Limit.L2Id), L2Ids) + " AND " + nameof(Limit.L3Id) + "=0";
    
    public bool IsValidForSource (IRecordSource? source)
    {
        if (source is null)
        {
            return false;
        }
        
        return source.IsSourceForType<Limit>();
    }
    
    public bool ExcludesAllRecords => false;
}
