using System.Xml.Serialization;
using OblaRo.Models;

namespace OblaRo.Dto;

/// <summary>
/// Contains the serializable state of a <see cref="Workspace"/>.
/// </summary>
[XmlType("Workspace")]
public class WorkspaceDto : CreateableDto<Workspace>
{
    /// <summary>
    /// Initializes a new instance of <see cref="WorkspaceDto"/>
    /// </summary>
    public WorkspaceDto()
    {
        // Defaults to empty rather than null, so CopyTo never assigns null to the workspace.
        Name = string.Empty;
        Path = string.Empty;
    }

    /// <summary>
    /// Initializes a new instance of <see cref="WorkspaceDto"/>
    /// </summary>
    public WorkspaceDto(Workspace s)
    {
        // Null name or path on the source is stored as empty.
        Name = s.Name ?? string.Empty;
        Path = s.Path ?? string.Empty;
    }

    /// <inheritdoc />
    public override void CopyTo(Workspace destination, bool deepCopy = false)
    {
        // Both fields are always overwritten, including with empty strings.
        destination.Name = Name;
        destination.Path = Path;
    }

    /// <summary>
    /// Create <see cref="WorkspaceDto"/> if value is not null.
    /// </summary>
    public static WorkspaceDto? Create(Workspace? value)
    {
        return (value is not null) ? new WorkspaceDto(value) : null;
    }

    /// <summary>
    /// Gets or sets the name of the workspace.
    /// </summary>
    [XmlAttribute("Name")]
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the path to the workspace drive.
    /// </summary>
    [XmlText]
    public string Path { get; set; }
}
