/*
 * CMS data kinds with fixed numeric codes.
 */
namespace OblaRo.Models;

public enum CmsDataType
{
    Unknown = 0,
    Root = 10,
    Deposition = 20,
    Transcript = 70,
    Segment = 80,
    SegmentOffsets = 110,
}
