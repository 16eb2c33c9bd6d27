/*
 * Declares four drag source kinds, with Unknown as the zero value.
 */
namespace OblaRo;

public enum DragType
{
    Unknown,
    Color,
    FilesystemPaths,
    RecordTreeNodes
}
