/*
 * A concrete child list of plain canvas drawings, created either with an owning drawing or without
 * one.
 */
namespace OblaRo.Drawing
{
    /// <summary>
    /// Ordered child drawing collection.
    /// </summary>
    public class DrawingChildList : DrawingChildListBase<CanvasDrawing>
    {
        public DrawingChildList(CanvasDrawing owner)
            : base(owner)
        {
        }

        public DrawingChildList()
        {
        }
    }
}
