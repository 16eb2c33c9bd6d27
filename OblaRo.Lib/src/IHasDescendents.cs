/*
 * Contract for items exposing a flattened descendent list and its change event.
 */
using OblaRo.Collections;
using System;

namespace OblaRo
{
    public interface IHasDescendents : IHasChildren
    {
        event EventHandler<ItemsChangeEventArgs> DescendentsChanged;
        IReadOnlyArray<IChild> Descendents { get; }
    }
}
