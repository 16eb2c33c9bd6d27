/*
 * Marks a record source that also reports its parent's Type.
 */
using System;

namespace OblaRo.Data;

public interface IChildSource : IRecordSource
{
    Type ParentType { get; }
}
