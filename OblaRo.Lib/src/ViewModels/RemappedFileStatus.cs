/*
 * States of a remapped file, with Unknown as the default 0 value.
 */
namespace OblaRo.ViewModels;

public enum RemappedFileStatus
{
    Unknown,
    Missing,
    OK,
    ReadyToCopy,
    Updated
}
