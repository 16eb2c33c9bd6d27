/* 
 * This is a stub file to satisfy the compiler.
 *
 * Recently the C# compiler started emitting the NullableContextAttribute
 *   attribute for extended PE metadata.  
 *   
 * To ensure this assembly can compile with a .Net, .NET Core or much older .Net version,
 *   this file is being used to stub the requisite attribute for the compiler.
 * 
 * This is a standardized pattern and is used in some form by many .NET projects.
 * 
 */

#pragma warning disable IDE0161 // Convert to file-scoped namespace
namespace System.Runtime.CompilerServices
{
  using System;

  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
  internal sealed partial class NullableContextAttribute : Attribute
  {
    #region Constructors

    /// <summary>
    /// Takes the single byte the compiler emits as the default nullability for members of the
    /// marked type or method. It is stored as is; the attribute is sealed and not inherited.
    /// </summary>
    public NullableContextAttribute(byte a)
    {
      Flag = a;
    }

    #endregion
  }

  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
  internal sealed partial class NullableAttribute : Attribute
  {
    #region Constructors

    /// <summary>
    /// Single-byte form, used when one nullability value covers the whole type. It is wrapped into
    /// a one-element array, so readers always see an array.
    /// </summary>
    public NullableAttribute(byte a)
    {
      NullableFlags = new byte[] { a };
    }

    /// <summary>
    /// Per-position form: one byte for each part of a constructed or generic type, kept in the
    /// order given.
    /// </summary>
    public NullableAttribute(byte[] a)
    {
      NullableFlags = a;
    }

    #endregion
  }
}
#pragma warning restore IDE0161 // Convert to file-scoped namespace
