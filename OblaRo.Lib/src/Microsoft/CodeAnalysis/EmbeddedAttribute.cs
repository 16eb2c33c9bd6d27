#if !EMBED_POLYSHARP || (!POLYSHARP_NO_EMBEDDEDATTRIBUTE_FROM_MSCORLIB && !NETCOREAPP3_0_OR_GREATER && !NETSTANDARD2_1_OR_GREATER)
namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Reserved to be used by the compiler for tracking metadata.
    /// This class should not be used by developers in source code.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]

    [global::System.CodeDom.Compiler.GeneratedCode("PolySharp", "1.14.1.0")]
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
    }
}
#endif
