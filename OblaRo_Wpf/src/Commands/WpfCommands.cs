using System;
using System.Linq;
using ICommandManager = OblaRo.Services.ICommandManager;

namespace OblaRo.Commands;

/// <summary>
/// Provides the set of commands that can be executed.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.Single, typeof(IWpfCommands), typeof(ICommands))]
public class WpfCommands : Commands, IWpfCommands
{

    /// <summary>
    /// Instantiates a new instance of this class.
    /// </summary>
    public WpfCommands(ICommandManager commandManager,
        IAnnotationCommands annotations,
        IDesignationCommands designations,
        IPresentationCommands presentation) :
            base(commandManager, annotations, designations, presentation)
    { }

    /// <summary>
    /// Resolved through Get on each access rather than cached in a field.
    /// </summary>
    public ISubMenuParentCommand SubMenuParent => Get<ISubMenuParentCommand>();
}
