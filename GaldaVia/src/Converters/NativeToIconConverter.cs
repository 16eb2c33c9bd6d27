/*
 * WPF binding converter that maps a tree record view model to the icon of its native Windows
 * filesystem item; any other value, or a record wrapping a different item type, yields null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using OblaRo;
using OblaRo.ViewModels;
using OblaRo.IO;

namespace OblaRo.Windows.Converters
{
	public class NativeToIconConverter : IValueConverter
	{
		public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				var treeRecordViewModel = value as ITreeRecordViewModel;
				var wfilesystemItem = treeRecordViewModel?.NativeItem as WindowsFilesystemItem;
				return wfilesystemItem?.Icon;
			}
			catch (Exception ex)
			{
				// Exceptions from reading the icon are logged rather than rethrown, so the binding
				// receives null.
				Log.Handle(ex, LogAspect.Exception);
			}

			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return new NotImplementedException("The method or operation is not implemented.");
		}
	}
}
