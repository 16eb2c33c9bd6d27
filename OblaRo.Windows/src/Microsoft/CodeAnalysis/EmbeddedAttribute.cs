/*
 * This is a stub file to satisfy the compiler.
 *
 * The C# compiler references the EmbeddedAttribute when it emits its own
 * attributes into the assembly's metadata. Older .NET versions do not ship it,
 * so it is declared here.
 *
 */

#pragma warning disable IDE0161 // Convert to file-scoped namespace
namespace Microsoft.CodeAnalysis
{
  using System;

  /// <summary>
  /// Empty marker only: the compiler looks up this attribute by name, so its namespace and name
  /// must stay exactly as declared.
  /// </summary>
  internal sealed class EmbeddedAttribute : Attribute
  {
  }
}
#pragma warning restore IDE0161 // Convert to file-scoped namespace
