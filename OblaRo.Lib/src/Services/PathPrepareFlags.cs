/*
 * Bit flags for path preparation; PreferShortNames | IsExecutable combine to 3, and None is 0.
 */
using System;
namespace OblaRo.Services;
[Flags]
public enum PathPrepareFlags {
  None = 0,
  PreferShortNames = 1,
  IsExecutable = 2,
}
