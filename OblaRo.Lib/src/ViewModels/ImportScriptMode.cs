/*
 * Two script import modes: create new records or update existing ones.
 */
namespace OblaRo.ViewModels;

public enum ImportScriptMode
{
    CreateNew,
    UpdateExisting
}
