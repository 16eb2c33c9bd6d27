/*
 * Declares internal copies of the compiler attributes that mark embedded types and nullable
 * annotations; the classes hold only the values passed to their constructors.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
        public EmbeddedAttribute()
        {
        }
    }
}


namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// The single-byte form wraps its flag in a one-element array, so readers of NullableFlags
        /// always see an array.
        /// </summary>
        public NullableAttribute(byte d) {
                NullableFlags = new[] { d };
            }

            public NullableAttribute(byte[] d) {
                NullableFlags = d;
            }
        }
}
