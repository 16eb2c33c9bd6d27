/*
 * Non-generic dialog base typed to IEditRecordViewModel for record-editing views.
 */
using System.Windows.Automation;
using System.Runtime.CompilerServices;
using OblaRo.ViewModels;
using OblaRo.Views;

namespace OblaRo.Windows.Views
{
	public class EditRecordViewBase : DialogViewBase<IEditRecordViewModel>
	{
	}
}
