/*
 * Code-behind for a numeric prompt dialog. Its only logic selects the whole value field when the
 * field gets focus, so typing replaces the current number instead of editing it.
 */
namespace OblaRo.Views
{
  using OblaRo.ViewModels;
  using System;
  using System.Reactive.Linq;
  using System.Threading.Tasks;
  using System.Windows;
  using System.Windows.Controls;
  using OblaRo.Windows.Views;

  /// <summary>
  /// Interaction logic for NumericPromptDialogView.xaml
  /// </summary>
  [ServiceRegistration(ServiceInstanceScope.Transient)]
  public partial class NumericPromptDialogView : NumericPromptDialogViewBase
  {
    //--------------------------------------------------------------------------------
    // CONSTRUCTOR
    //--------------------------------------------------------------------------------

    /// <summary>
    /// Constructor
    /// </summary>
    public NumericPromptDialogView()
    {
      this.InitializeComponent();
    }

    //--------------------------------------------------------------------------------
    // PRIVATE CALLBACKS
    //--------------------------------------------------------------------------------

    private async void ValueField_GotFocus(object sender, RoutedEventArgs e)
    {
      // The 100 ms wait lets the focus change finish first, for example a mouse click placing the
      // caret, so that the click does not undo the selection made below.
      await Task.Delay(100);

      // The await resumes on the captured WPF UI context, so this line runs on the dispatcher
      // thread and can touch the control. Because the handler is async void, any exception thrown
      // here is not returned to the caller.
      this.ValueField.SelectAll();
    }
  }

  /// <summary>
  /// Base class for <see cref="NumericPromptDialogView"/>.
  /// </summary>
  public abstract class NumericPromptDialogViewBase : DialogViewBase<INumericPromptDialogViewModel>
  {
    //--------------------------------------------------------------------------------
    // CONSTRUCTOR
    //--------------------------------------------------------------------------------

    /// <summary>
    /// Constructor
    /// </summary>
    protected NumericPromptDialogViewBase() : base()
    {
    }
  }
}
