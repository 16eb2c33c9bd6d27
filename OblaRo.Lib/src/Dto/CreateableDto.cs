/*
 * Base for DTOs that must rebuild a concrete subclass of TSource. The Type attribute stores the
 * source's runtime class name, with an optional suffix removed. GetAssociatedType turns that name
 * back into a Type by searching assemblies and namespaces, CreateEmpty instantiates it, and Create
 * fills it through CopyTo with deepCopy set.
 */
using System;
using System.Reflection;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Services;
using System.Xml.Serialization;

namespace OblaRo.Dto;

public abstract class CreateableDto<TSource> : DataTransferObject<TSource>, ICanCreate<TSource>
    where TSource : class
{
    private readonly string? _omitTypeNameSuffix;


    protected CreateableDto() : this( null, null )
    { }


    protected CreateableDto( TSource? o ) : this( o, null )
    { }


    protected CreateableDto( string? omitTypeNameSuffix ) : this( null, omitTypeNameSuffix )
    { }


    protected CreateableDto( TSource? o, string? omitTypeNameSuffix )
    {
        _omitTypeNameSuffix = omitTypeNameSuffix;
        SetType( o );
    }


    /// <summary>
    /// For each assembly and namespace, tries "ns.Type+suffix", "ns.IType+suffix", "ns.Type" and
    /// then "ns.IType", stopping at the first hit. For example, Type "Color" with suffix "Brush"
    /// tries ColorBrush before IColorBrush. If nothing matches, it falls back to TSource.
    /// </summary>
    public virtual Type GetAssociatedType()
    {
        // TSource's own namespace is added after any overridden namespaces, so the overridden ones
        // are searched first.
        var namespaces = Namespaces.Append( typeof( TSource ).Namespace! );
        Type? type = default;
        foreach ( var assembly in Assemblies )
        {
            foreach ( var ns in namespaces )
            {
                type = assembly.GetType( ns + "." + Type + _omitTypeNameSuffix );
                type ??= assembly.GetType( ns + ".I" + Type + _omitTypeNameSuffix );
                type ??= assembly.GetType( ns + "." + Type );
                type ??= assembly.GetType( ns + ".I" + Type );
                if ( type != null ) break;
            } // foreach ( ns )

            if ( type != null ) break;
        } // foreach ()

        type ??= typeof( TSource );
        return type;
    } // GetAssociatedType()


    public TSource Create()
    {
        var destination = CreateEmpty();
        CopyTo( destination, true );
        return destination;
    }


    public TSource CreateEmpty()
    {
        var type = GetAssociatedType();
        Guard.IsNotNull( type, nameof( type ) );
        // Interfaces and abstract classes both report IsAbstract, so such a match fails here
        // instead of inside Activator.
        Guard.IsFalse( type.IsAbstract, "isAbstractType" );
        // Passing true lets Activator use a non-public parameterless constructor.
        var instance = (TSource) Activator.CreateInstance( type, true )!;
        Guard.IsNotNull( instance, nameof( instance ) );
        return instance;
    } // CreateEmpty()


    protected void SetType( object? o )
    {
        SetType( o?.GetType() );
    } // SetType()


    /// <summary>
    /// A null type leaves Type unchanged. The suffix is removed only when it is non-blank and ends
    /// the name, so "ColorBrush" becomes "Color" and "Brush" alone becomes an empty string.
    /// </summary>
    protected void SetType( Type? t )
    {
        var name = t?.Name;

        if ( name == null ) return;

        if ( !string.IsNullOrWhiteSpace( _omitTypeNameSuffix ) && name.EndsWith( _omitTypeNameSuffix ) )
            name = name[ ..^_omitTypeNameSuffix.Length ];

        Type = name;
    } // SetType()


    /// <summary>
    /// Derived DTOs can override these two properties to widen the search for the associated type.
    /// </summary>
    protected virtual IReadOnlyArray<string> Namespaces => ReadOnlyArray<string>.Empty;

    protected virtual IReadOnlyArray<Assembly> Assemblies =>
        ReadOnlyArray.Create( new[] { typeof( DataTransferObject ).Assembly } );

    [XmlAttribute] public string? Type { get; set; }
} // class CreateableDto
