/*
 * Typed child record with a typed parent and comparison against its own type.
 */
using System;
using OblaRo.Messaging;

namespace OblaRo.Models;

public interface IChildRecord<T, TParent> : IChildRecord, IChild<TParent>, IComparable<T> where T : IChildRecord<T, TParent> where TParent : class, IRecord, IParent
{
    new TParent Parent { get; set; }
}
