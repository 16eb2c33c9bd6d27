/*
 * Base classes for DTOs that serialize themselves, with helpers that turn a tab character into the
 * two-character text \t and back.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;

namespace OblaRo.Dto;

public abstract class SerializableDto<TSelf, TSource> : SerializableDto<TSelf>, ICanCopyTo<TSource>
    where TSelf : SerializableDto<TSelf>, new() where TSource : class
{
    public abstract void CopyTo( TSource destination, bool deepCopy = false );
}


public abstract class SerializableDto<TSelf> : SerializableObject<TSelf>
    where TSelf : SerializableDto<TSelf>, new()
{
    protected SerializableDto() : base( DataObjectType.Unknown )
    { }
    

    /// <summary>
    /// Returns false only for null. The text \t, in either case, becomes a real tab, and any other
    /// string passes through unchanged.
    /// </summary>
    public static bool TryGetValue( string? v, out string? dtoString )
    {
        dtoString = v;
        
        if ( v is null )
            return false;

        // Handle tabs
        if ( v.Equals( @"\t", StringComparison.OrdinalIgnoreCase ) )
            dtoString = "\t";

        return true;

    }

    /// <summary>
    /// Reverse of TryGetValue for tabs, so a tab value is written as \t and read back as a tab.
    /// </summary>
    public static string? GetDtoValue( string? v )
    {
        return v switch
        {
            "\t" => @"\t",
            _ => v
        };
    }

    public static ValueDto<T> GetDtoValue<T>( T v ) where T : struct => Dto.Create( v );
} // class SerializableDto
