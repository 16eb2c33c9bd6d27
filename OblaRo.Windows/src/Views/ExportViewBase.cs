/*
 * Abstract, non-generic dialog base that fixes the export view model type to IExportViewModel, so
 * derived views need no type argument.
 */
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Utilities.Commands;
using OblaRo.ViewModels;
using OblaRo.Views;
using CommonWin = OblaRo.Windows.Common.Win;
using ViewsCommon = OblaRo.Views.Common;

namespace OblaRo.Windows.Views
{
	public abstract class ExportViewBase : DialogViewBase<IExportViewModel>
	{
	}
}
