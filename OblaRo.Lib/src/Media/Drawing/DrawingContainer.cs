/*
 * Declares DrawingContainer, a Drawing subtype that adds no members.
 */
namespace OblaRo.Media.Drawing {
    public class DrawingContainer : Drawing {
        public DrawingContainer() {
        }

    }
}
