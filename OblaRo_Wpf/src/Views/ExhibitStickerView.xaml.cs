/*
 * Code-behind for an exhibit sticker dialog that copies user edits from combo boxes, text boxes
 * and check boxes into the ExhibitLabelFieldViewModel found in each control's DataContext. Each
 * handler casts the sender and then its DataContext, and does nothing when either cast fails, so
 * one handler can serve several controls that share a field view model. Free-text handlers first
 * pass through SpaceToNbsp, which rewrites the box's own text, so the view model and the display
 * hold the same no-break-space string. The key handler instead pushes a text box's bindings to
 * their sources when Enter is pressed.
 */
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    /// <summary>
    /// Non-generic intermediate that fixes the dialog's view model type to IExhibitStickerViewModel
    /// so the partial XAML class can derive from it.
    /// </summary>
    public abstract class ExhibitStickerViewBase : DialogViewBase<IExhibitStickerViewModel> 
    {
        protected ExhibitStickerViewBase() { }
    }

    /// <summary>
    /// Interaction logic for ExhibitStickerView.xaml
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.Singleton)]
    public partial class ExhibitStickerView : ExhibitStickerViewBase
    {
        public ExhibitStickerView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Bound values are only pushed to their sources on Enter, so typing alone does not commit
        /// a page number.
        /// </summary>
        private void PreviewPageNumberTextChanged(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter ||
                e.Key == Key.Enter)
            {
                TextBox textBox = sender as TextBox;
                textBox?.UpdateBindingSources();
            }
        }

        private void ContentComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (comboBox != null)
            {
                ExhibitLabelFieldViewModel viewModel = comboBox.DataContext as ExhibitLabelFieldViewModel;
                if (viewModel != null)
                {
                    // Takes the first newly selected item of the expected Option type; when a
                    // selection change adds no such item, FirstOrDefault yields the default of
                    // Option<ExhibitLabelContent> and that is what gets assigned.
                    Option<ExhibitLabelContent> exhibitNumberContent = e.AddedItems.OfType<Option<ExhibitLabelContent>>().FirstOrDefault();
                    viewModel.SelectedContent = exhibitNumberContent;
                }
            }
        }

        private void ExhibitNumberContentComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (comboBox != null)
            {
                ExhibitLabelFieldViewModel viewModel = comboBox.DataContext as ExhibitLabelFieldViewModel;
                if (viewModel != null)
                {
                    // Same first-added-item rule as the content combo box, but typed to
                    // Option<ExhibitNumberContent>.
                    Option<ExhibitNumberContent> exhibitNumberContent = e.AddedItems.OfType<Option<ExhibitNumberContent>>().FirstOrDefault();
                    viewModel.SelectedExhibitNumberContent = exhibitNumberContent;
                }
            }
        }

        private void FontSizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (comboBox != null)
            {
                ExhibitLabelFieldViewModel viewModel = comboBox.DataContext as ExhibitLabelFieldViewModel;
                if (viewModel != null)
                {
                    // Only Option<float> items count; items of any other type in AddedItems are
                    // ignored by OfType.
                    Option<float> fontSize = e.AddedItems.OfType<Option<float>>().FirstOrDefault();
                    viewModel.SelectedFontSize = fontSize;
                }
            }
        }

        private void TextBox_CustomTextHandler(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                ExhibitLabelFieldViewModel viewModel = textBox.DataContext as ExhibitLabelFieldViewModel;
                if (viewModel != null)
                {
                    // Writing back into the text box inside SpaceToNbsp raises TextChanged again;
                    // the second pass finds no plain spaces, leaves the text alone and stops the
                    // repeat.
                    string input = SpaceToNbsp(textBox);
                    viewModel.Item.CustomText = input;
                }
            }
        }
        private void TextBox_PrependValueHandler(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                ExhibitLabelFieldViewModel viewModel = textBox.DataContext as ExhibitLabelFieldViewModel;
                if (viewModel != null)
                {
                    string input = SpaceToNbsp(textBox);
                    viewModel.Item.PrependValue = input;
                }
            }
        }
        private void TextBox_AppendValueHandler(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                ExhibitLabelFieldViewModel viewModel = textBox.DataContext as ExhibitLabelFieldViewModel;
                if (viewModel != null)
                {
                    string input = SpaceToNbsp(textBox);
                    viewModel.Item.AppendValue = input;
                }
            }
        }
        /// <summary>
        /// Unlike the free-text handlers, this keeps the previous IncrementStart when the text is
        /// empty, non-numeric or outside the int range.
        /// </summary>
        private void IncrementTextBox_PaddingHandler(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                ExhibitLabelFieldViewModel viewModel = textBox.DataContext as ExhibitLabelFieldViewModel;
                if (viewModel != null)
                {
                    string possibleInt = textBox.Text;
                    int number;
                    if (int.TryParse(possibleInt, out number))
                    {
                        // The raw text is stored rather than the parsed number, so "007" keeps its
                        // leading zeros.
                        viewModel.Item.IncrementStart = possibleInt;
                    }
                }
            }
        }

        private void CheckBox_BoldHandler(object sender, RoutedEventArgs e) 
        {
            CheckBox checkbox = sender as CheckBox;
            if (checkbox != null)
            {
                ExhibitLabelFieldViewModel viewModel = checkbox.DataContext as ExhibitLabelFieldViewModel;
                if (viewModel != null)
                {
                    // An indeterminate (null) IsChecked leaves the current value unchanged.
                    if(checkbox.IsChecked.HasValue)
                    {
                        viewModel.IsBold = checkbox.IsChecked.Value;
                    }
                }
            }
        }
        private void CheckBox_ItalicsHandler(object sender, RoutedEventArgs e)
        {
            CheckBox checkbox = sender as CheckBox;
            if (checkbox != null)
            {
                ExhibitLabelFieldViewModel viewModel = checkbox.DataContext as ExhibitLabelFieldViewModel;
                if (viewModel != null)
                {
                    if (checkbox.IsChecked.HasValue)
                    {
                        viewModel.IsItalic = checkbox.IsChecked.Value;
                    }
                }
            }
        }
        private void UnderlineCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            CheckBox checkbox = sender as CheckBox;
            if (checkbox != null)
            {
                ExhibitLabelFieldViewModel viewModel = checkbox.DataContext as ExhibitLabelFieldViewModel;
                if (viewModel != null)
                {
                    if (checkbox.IsChecked.HasValue)
                    {
                        // Underline is written straight to the item's text format, whereas bold
                        // and italic go through view model properties.
                        viewModel.Item.TextStyle.Format.IsUnderlined = checkbox.IsChecked.Value;
                    }
                }
            }
        }

        private void FontFamilyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (comboBox != null)
            {
                ExhibitLabelFieldViewModel viewModel = comboBox.DataContext as ExhibitLabelFieldViewModel;
                if (viewModel != null)
                {
                    // Same first-added-item rule as the other combo boxes, typed to
                    // Option<string>.
                    Option<string> fontFamily = e.AddedItems.OfType<Option<string>>().FirstOrDefault();
                    viewModel.SelectedFontFamily = fontFamily;
                }
            }
        }

        private static string SpaceToNbsp(TextBox input)
        {
            int index = input.CaretIndex;
            string withSpaces = input.Text;
            
            string withNbspInLieuOfSpaces = withSpaces.Replace(' ', '\u00A0');
            // Text and caret are only reset when a space was replaced, which avoids needless
            // TextChanged events and caret moves.
            if(withSpaces != withNbspInLieuOfSpaces)
            {
                input.Text = withNbspInLieuOfSpaces;
                input.CaretIndex = index;
            }
            
            
            return withNbspInLieuOfSpaces;

        }
    }
}
