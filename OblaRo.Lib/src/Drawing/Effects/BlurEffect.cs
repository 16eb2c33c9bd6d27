/*
 * Carries blur settings as an effect: a radius, whether children are blurred, and whether edges
 * are feathered. Each setter goes through the base Notifier's SetProperty. CopyTo copies these
 * three values after the base copy, but only when the destination is a BlurEffect. IsEquivalent
 * compares the radius within a tolerance, plus the feather flag.
 */
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Effects;

public class BlurEffect : Effect<BlurEffect>
{
    public BlurEffect() 
    {
    }

    /// <summary>
    /// Only this constructor turns BlurChildren on; the parameterless one leaves the radius at 0
    /// and both flags false.
    /// </summary>
    public BlurEffect(float blurRadius)
    {
        this.BlurRadius = blurRadius;
        this.BlurChildren = true;
    }

    public override Effect Transform(ITransform matrix)
    {
        return (BlurEffect)base.Transform(matrix);
    }

    public override void CopyTo(Effect destination, bool copyPlatformInstanceReference = false, bool deepCopy = true)
    {
        base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
        if (destination is BlurEffect blur)
        {
            blur.BlurRadius = this.BlurRadius;
            blur.BlurChildren = this.BlurChildren;
            blur.UseFeatheredEdges = this.UseFeatheredEdges;
        }
    }

    public override bool IsEquivalent(object other, Tolerance tolerance)
    {
        // BlurChildren is not compared, so two blurs that differ only there count as equivalent;
        // no base state is compared here either.
        if (other is not BlurEffect blur)
            return false;
        if (this.UseFeatheredEdges != blur.UseFeatheredEdges
        || !this.BlurRadius.IsEquivalent(blur.BlurRadius, tolerance))
            return false;
        return true;
    }
    
    private float _blurRadius;
    private bool _blurChildren;
    private bool _useFeatheredEdges;

    /// <summary>
    /// A radius equivalent to zero means no blur.
    /// </summary>
    public bool IsBlurred => !this.BlurRadius.IsEquivalentToZero();
    
    public bool BlurChildren
    {
        get => this._blurChildren;
        set => this.Notifier.SetProperty(ref this._blurChildren, value);
    }
    
    public float BlurRadius
    {
        get => this._blurRadius;
        set => this.Notifier.SetProperty(ref this._blurRadius, value);
    }
    
    public bool UseFeatheredEdges
    {
        get => this._useFeatheredEdges;
        set => this.Notifier.SetProperty(ref this._useFeatheredEdges, value);
    }
}
