using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// The context of a media tree: the dependencies its root and nodes share.
/// </summary>
public interface IMediaTreeContext : IMediaTreeContextBase, ITreeContext<ITreeRecordViewModel>
{
}

/// <summary>
/// The context of a media tree whose root holds records of type TRootData.
/// </summary>
public interface IMediaTreeContext<TRootData> : IMediaTreeContextBase<TRootData>
    where TRootData : class, ICaseRecord
{
}

/// <summary>
/// The context of a media tree with its own root and node view-model types.
/// </summary>
public interface IMediaTreeContext<out TRoot, TRootData, out TNode> : IMediaTreeContextBase, ITreeContext<TRoot, TRootData, TNode>
    where TRoot : class, ITreeRecordRootViewModel, TNode
    where TRootData : class, ICaseRecord
    where TNode : class, ITreeRecordViewModel
{
}
