/*
 * Selects Limit rows whose L3Id is in a given set. It does this in memory through IsMatch and as a
 * data expression, and only for sources that serve Limit records.
 */
using System.Collections.Generic;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class LimitL3Filter : IRecordFilter
{
    public List<int> L3Ids { get; } = [];
    
    public LimitL3Filter (int l3Id)
    {
        L3Ids.Add(l3Id);
    }
    
    public LimitL3Filter (IReadOnlyList<int> l3Ids)
    {
        L3Ids.AddRange(l3Ids);
    }
    
    public IRecordFilter Clone ()
    => new LimitL3Filter([ .. L3Ids ]);
    
    public bool IsMatch (IRecord record)
    {
        if (record is not Limit limit)
        {
            return false;
        }
        
        // Unlike the L2 filter, this puts no condition on the L2Id.
        return L3Ids.Contains(limit.L3Id);
    }
    
    public string ToDataExpression (IDataExpressionProvider exp)
    => exp.FilterNumericEqualsAny(nameof(Limit.L3Id), L3Ids);
    
    public bool IsValidForSource (IRecordSource? source)
    {
        if (source is null)
        {
            return false;
        }
        
        return source.IsSourceForType<Limit>();
    }
    
    /// <summary>
    /// With no ids, IsMatch is false for every record, so the filter reports that it excludes all
    /// records.
    /// </summary>
    public bool ExcludesAllRecords => L3Ids.Count is 0;
}
