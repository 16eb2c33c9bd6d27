/*
 * Message box dialog view that loads its markup, then asks AutoFocusChild to focus the Message
 * element.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.Controls.Images;
using OblaRo.Extensions;
using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views
{
    [ServiceRegistration(ServiceInstanceScope.PerchedInstance)]
    public partial class MessageBoxView : MessageBoxViewBase
    {

        public MessageBoxView()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because the named Message field is only assigned
            // when the markup loads.
            this.AutoFocusChild(Message, 250);
        }

    }

    public class MessageBoxViewBase : DialogViewBase<IMessageBoxViewModel>
    {
        public MessageBoxViewBase() : base()
        {
        }
    }
}
