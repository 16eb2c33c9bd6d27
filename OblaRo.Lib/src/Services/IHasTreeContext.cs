/*
 * Exposes a tree context either untyped or, in the generic form, as a specific ITreeContext type.
 */
namespace OblaRo.Services;

public interface IHasTreeContext
{
    ITreeContext TreeContext { get; }
}

public interface IHasTreeContext<TTreeContext> where TTreeContext : ITreeContext
{
    TTreeContext TreeContext { get; }
}
