/*
 * Base for top-level DTOs that carry a format version as an XML attribute and offer an Upgrade
 * hook, which returns false unless a subclass overrides it.
 */
using System;
using System.Xml.Serialization;

namespace OblaRo.Dto;

public abstract class RootDto<TSource> : RootDto, ICanCopyTo<TSource>
    where TSource : class
{
    #region [ Implementation of ICanCopyTo<TSource> ]

    public abstract void CopyTo(TSource destination, bool deepCopy = false);

    #endregion

    protected RootDto() { }

    protected RootDto(Version version) : base(version) { }
}

#region [ Non-generic version ]

public abstract class RootDto : DataTransferObject
{
    [XmlAttribute]
    public string Version { get; set; }

    public virtual bool Upgrade(Version from, Version to)
    {
        return false;
    }

    protected RootDto() { }

    protected RootDto(Version version)
    {
        Version = version?.ToString(3);
    }
}

#endregion
