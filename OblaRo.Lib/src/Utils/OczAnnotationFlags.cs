/*
 * Flag bits 16, 17 and 18 (0x10000 to 0x40000); no zero member is declared.
 */
namespace OblaRo.Utils;

[Flags]
public enum OczAnnotationFlags
{
    IsCallout = 0x10000,
    IsCalloutBackground = 0x20000,
    IsLocked = 0x40000,
}
