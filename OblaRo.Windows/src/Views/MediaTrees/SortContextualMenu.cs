namespace OblaRo.Windows.Views.MediaTrees;

/// <summary>
/// Interaction logic for SortContextualMenu.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
public partial class SortContextualMenu {
    #region Public Members
        /// <summary>
        /// Initializes a new instance of the SortContextualMenu class.
        /// </summary>
        public SortContextualMenu() {
            // Loads the empty ContextMenu definition; menu items are not declared in its XAML.
            InitializeComponent();
        }
    #endregion
}
