/*
 * Easing functions that map a progress fraction to an eased fraction.
 */
namespace OblaRo.Drawing.Animation;

public static class Easing
{
	public static float Linear(float percent) => percent;
	public static float None(float percent) => percent < 1 ? 0 : 1;
}
