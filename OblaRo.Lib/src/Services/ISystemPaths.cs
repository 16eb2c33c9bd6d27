/*
 * Exposes the desktop and temporary folder locations as strings.
 */
namespace OblaRo.Services;

public interface ISystemPaths
{
    string DesktopFolder { get; }
    string TempFolder { get; }
}
