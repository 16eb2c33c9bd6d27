namespace OblaRo.Graphics.Transitions
{
    /// <summary>
    /// How a canvas changes from one frame to the next.
    /// </summary>
    public interface ITransition : ITransformable
    {
    }
}
