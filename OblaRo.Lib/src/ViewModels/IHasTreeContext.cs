namespace OblaRo.ViewModels;

/// <summary>
/// An interface to an object that is part of a tree context.
/// </summary>
public interface IHasTreeContext
{
	/// <summary>
	/// Gets this object's tree context.
	/// </summary>
	ITreeContext TreeContext { get; }
}

/// <summary>
/// An interface to an object that is part of a tree context of given type.
/// </summary>
/// <typeparam name="TTreeContext">The tree context type required.</typeparam>
public interface IHasTreeContext<TTreeContext>
	where TTreeContext : ITreeContext
{
	/// <summary>
	/// Gets this object's tree context.
	/// </summary>
	TTreeContext TreeContext { get; }
}
