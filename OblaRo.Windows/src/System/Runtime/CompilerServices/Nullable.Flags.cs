#pragma warning disable IDE0161 // Convert to file-scoped namespace
namespace System.Runtime.CompilerServices
{
  internal sealed partial class NullableContextAttribute
  {
    /// <summary>
    /// The default nullability of the marked type's or method's members.
    /// </summary>
    public readonly byte Flag;
  }

  internal sealed partial class NullableAttribute
  {
    /// <summary>
    /// One nullability value per part of the marked type.
    /// </summary>
    public readonly byte[] NullableFlags;
  }
}
#pragma warning restore IDE0161 // Convert to file-scoped namespace
