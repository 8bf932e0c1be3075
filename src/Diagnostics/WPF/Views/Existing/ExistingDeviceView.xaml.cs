/*
 * Code-behind of the existing-device view; it only loads the XAML, and the main window sets its
 * DataContext.
 */
using System.Windows.Controls;

namespace Fenvovan.LORRERIX.Diagnostics.WPF.Views.Existing
{
    /// <summary>
    /// Interaction logic for ExistingDeviceView.xaml
    /// </summary>
    public partial class ExistingDeviceView : UserControl
    {
        public ExistingDeviceView()
        {
            InitializeComponent();
        }
    }
}
