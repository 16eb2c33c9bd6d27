/*
 * Abstract width and height held as doubles; subclasses store them through SetSize, and the
 * write-only Size property copies another instance's dimensions through that method.
 */
namespace System.Drawing;

public abstract class Dimension2D: ICloneable
{
    public abstract double Width 
    { 
        get; 
    }

    public abstract double Height 
    { 
        get; 
    }

    public abstract void SetSize(double width, double height);

    public Dimension2D Size
    {
        set
        {
            SetSize(value.Width, value.Height);
        }
    }

    public object Clone()
    {
        throw new Exception("not implemented");
    }
}
