/*
 * Gives self-typed serializable root DTOs a Create method that builds a new TSource with its
 * parameterless constructor and fills it through CopyTo with deepCopy set to true.
 */
using System;

namespace OblaRo.Dto;

public abstract class SerializableDtoRootCreateable<TSelf, TSource> : SerializableDtoRoot<TSelf, TSource>
    where TSelf : SerializableDtoRootCreateable<TSelf, TSource>, new()
    where TSource : class, new()
{
    #region [ Implementation of Create ]

    public virtual TSource Create()
    {
        var d = new TSource();

        CopyTo(d, true);

        return d;
    }

    #endregion

    protected SerializableDtoRootCreateable() { }

    protected SerializableDtoRootCreateable(Version version) : base(version) { }
}
