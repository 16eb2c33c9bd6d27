/*
 * Declares Canvas, a DrawingContainer subtype adding no members.
 */
namespace OblaRo.Media.Drawing {
    public class Canvas : DrawingContainer {
        public Canvas() {
        }
    }
}
