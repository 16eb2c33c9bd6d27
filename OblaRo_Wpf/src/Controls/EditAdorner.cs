using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace OblaRo.Controls;

/// <summary>
/// Specialized layer for editing visuals.
/// </summary>
public class EditAdorner : Adorner
{
    #region Variables
    private readonly AdornerLayer m_AdornerLayer;
    private readonly UIElement m_Adornment;
    private Point _translation;
    #endregion

    #region Constructor
    /// <summary>
    /// Creates a new <see cref="EditAdorner"/> for the provided element.
    /// </summary>
    /// <param name="adornedElement">The element to adorn.</param>
    /// <param name="adornment">The adornment to use.</param>
    /// <param name="translation">Ignored for now.</param>
    public EditAdorner(UIElement adornedElement, UIElement adornment, Point translation)
       : base(adornedElement)
    {
        _translation = translation;

        // The adorner adds itself to the element's layer on construction; Detatch is the way to
        // take it out.
        m_AdornerLayer = AdornerLayer.GetAdornerLayer(adornedElement);
        m_AdornerLayer.Add(this);

        m_Adornment = adornment;
        AddVisualChild(m_Adornment);
        // Mouse input passes through the overlay to the element beneath.
        IsHitTestVisible = false;
    }
    #endregion

    #region Methods
    /// <summary>
    /// Detatches this Adorner from the layer.
    /// </summary>
    public void Detatch() => m_AdornerLayer.Remove(this);

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The adornment always fills the adorned element's arranged size.
        m_Adornment.Arrange(new Rect(finalSize));
        return finalSize;
    }

    /// <summary>
    /// There is exactly one visual child, so every index returns the adornment.
    /// </summary>
    protected override Visual GetVisualChild(int index) => m_Adornment;

    protected override Size MeasureOverride(Size constraint)
    {
        m_Adornment.Measure(constraint);
        return m_Adornment.DesiredSize;
    }
    #endregion

    #region Properties

    protected override int VisualChildrenCount => 1;

    #endregion
}
