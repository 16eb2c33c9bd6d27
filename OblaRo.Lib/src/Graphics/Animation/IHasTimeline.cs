/*
 * Lets an object expose a read-only timeline it carries.
 */
namespace OblaRo.Graphics.Animation
{
    public interface IHasTimeline
    {
        public ITimeline Timeline { get; }
    }
}
