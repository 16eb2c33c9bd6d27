/*
 * Declares PresentationContainer, a DrawingContainer subtype adding no members.
 */
namespace OblaRo.Media.Drawing {
    public class PresentationContainer : DrawingContainer {
        public PresentationContainer() {
        }
    }
}
