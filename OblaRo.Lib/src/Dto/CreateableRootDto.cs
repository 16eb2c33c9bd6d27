/*
 * Lets a root DTO build a brand-new TSource: Create constructs one with its parameterless
 * constructor and fills it through the subclass's CopyTo with deepCopy true.
 */
using System;

namespace OblaRo.Dto;

public abstract class CreateableRootDto<TSource> : RootDto<TSource>, ICanCreate<TSource>
    where TSource : class, new()
{
    #region [ Implementation of Create ]

    public virtual TSource Create()
    {
        var destination = new TSource();

        CopyTo(destination, true);

        return destination;
    }

    #endregion

    protected CreateableRootDto() { }

    protected CreateableRootDto(Version version) : base(version) { }
}
