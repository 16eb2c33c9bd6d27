/*
 * Filters media records by a set of MediaType values stored as integers. From that set it can also
 * derive a separate filter for each media level, L1 to L4, by mapping each type through the level
 * extension methods.
 */
using System.Linq;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class MediaTypeInFilter : IntegerInRecordFilter
{
    /// <summary>
    /// Each enum value is cast to its int for the integer base class; Clone casts the stored ints
    /// back to MediaType.
    /// </summary>
    public MediaTypeInFilter (params MediaType[] mediaTypes)
    : base(nameof(IMediaRecord.MediaType), mediaTypes.Select(m => (int)m).ToArray(mediaTypes.Length))
    { }
    
    public override IRecordFilter Clone ()
    => new MediaTypeInFilter([ .. Values.Cast<MediaType>() ]);
    
    /// <summary>
    /// Maps every stored type to its L1 equivalent and drops any that map to None. It returns false
    /// with a null filter when the set is empty or nothing maps. Duplicates are kept, so two types
    /// that share one L1 type put that type in twice.
    /// </summary>
    public bool TryGetL1MediaTypeFilter (out MediaTypeInFilter l1Filter)
    {
        l1Filter = null;
        
        if (Values.Count is 0)
        {
            return false;
        }
        
        MediaType[] l1MediaTypes = Values.Cast<MediaType>()
            .Select(m => m.GetL1MediaType())
            .Where(m => m is not MediaType.None)
            .ToArray();
        
        if (l1MediaTypes.Length is 0)
        {
            return false;
        }
        
        l1Filter = new MediaTypeInFilter(l1MediaTypes);
        return true;
    }
    
    /// <summary>
    /// Same mapping as the L1 method, using GetL2MediaType. For example, if one of two types maps
    /// to None, the L2 filter holds only the other.
    /// </summary>
    public bool TryGetL2MediaTypeFilter (out MediaTypeInFilter l2Filter)
    {
        l2Filter = null;
        
        if (Values.Count is 0)
        {
            return false;
        }
        
        MediaType[] l2MediaTypes = Values.Cast<MediaType>()
            .Select(m => m.GetL2MediaType())
            .Where(m => m is not MediaType.None)
            .ToArray();
        
        if (l2MediaTypes.Length is 0)
        {
            return false;
        }
        
        l2Filter = new MediaTypeInFilter(l2MediaTypes);
        return true;
    }
    
    /// <summary>
    /// Same pattern for level 3, through GetL3MediaType.
    /// </summary>
    public bool TryGetL3MediaTypeFilter (out MediaTypeInFilter l3Filter)
    {
        l3Filter = null;
        
        if (Values.Count is 0)
        {
            return false;
        }
        
        MediaType[] l3MediaTypes = Values.Cast<MediaType>()
            .Select(m => m.GetL3MediaType())
            .Where(m => m is not MediaType.None)
            .ToArray();
        
        if (l3MediaTypes.Length is 0)
        {
            return false;
        }
        
        l3Filter = new MediaTypeInFilter(l3MediaTypes);
        return true;
    }
    
    /// <summary>
    /// Same pattern for level 4, through GetL4MediaType.
    /// </summary>
    public bool TryGetL4MediaTypeFilter (out MediaTypeInFilter l4Filter)
    {
        l4Filter = null;
        
        if (Values.Count is 0)
        {
            return false;
        }
        
        MediaType[] l4MediaTypes = Values.Cast<MediaType>()
            .Select(m => m.GetL4MediaType())
            .Where(m => m is not MediaType.None)
            .ToArray();
        
        if (l4MediaTypes.Length is 0)
        {
            return false;
        }
        
        l4Filter = new MediaTypeInFilter(l4MediaTypes);
        return true;
    }
    
    /// <summary>
    /// Non-media records yield no value: 0 and false.
    /// </summary>
    public override bool TryGetRecordValue (IRecord record, out int recordValue)
    {
        if (record is not IMediaRecord mediaRecord)
        {
            recordValue = 0;
            return false;
        }
        
        recordValue = (int)mediaRecord.MediaType;
        return true;
    }
    
    public override bool IsValidForSource (IRecordSource source)
    => source.IsSourceForAnyType(MediaRecord.AllTypes);
}
