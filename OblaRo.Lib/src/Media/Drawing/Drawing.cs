/*
 * Declares Drawing, a serializable object built with the Unknown object type.
 */
using OblaRo.Data;

namespace OblaRo.Media.Drawing {
    public class Drawing : SerializableObject<Drawing> {
        public Drawing() : base(DataObjectType.Unknown) {
        }
    }
}
