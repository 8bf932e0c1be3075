/*
 * Code-behind for the fresh-device view. Its constructor only loads the markup through
 * InitializeComponent and holds no logic or state of its own.
 */
using System.Windows.Controls;
using Fenvovan.LORRERIX.Diagnostics.WPF.Controls;
using Fenvovan.LORRERIX.Diagnostics.WPF.DTO;

namespace Fenvovan.LORRERIX.Diagnostics.WPF.Views.Fresh
{
    /// <summary>
    /// Interaction logic for FreshDeviceView.xaml
    /// </summary>
    public partial class FreshDeviceView : UserControl
    {
        public FreshDeviceView()
        {
            InitializeComponent();
        }
    }
}
