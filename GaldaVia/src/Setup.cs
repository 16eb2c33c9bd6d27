/*
 * Binds the generic startup configuration to the Windows app context and adds nothing else.
 */
using MvvmCross.ViewModels;
using OblaRo.Services;

namespace OblaRo;

public class Setup : SetupBase<IWindowsOblaRoContext>
{
}
