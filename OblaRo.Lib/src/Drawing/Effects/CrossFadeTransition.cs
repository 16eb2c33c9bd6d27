/*
 * Transition type that adds nothing of its own beyond its TimedTransition base.
 */
namespace OblaRo.Drawing.Effects;

public class CrossFadeTransition : TimedTransition<CrossFadeTransition>
{
    public CrossFadeTransition()
    {
    }
}
