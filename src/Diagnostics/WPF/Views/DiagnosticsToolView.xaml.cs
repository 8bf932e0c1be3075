/*
 * Builds the main window's two diagnosis views. Each child view gets a new view model as its
 * DataContext, and a presenter that holds the window and that view model drives it. Loading waits
 * for the window's Loaded handler, which starts the existing-device presenter before the
 * fresh-device one.
 */
using System.Windows;
using Fenvovan.LORRERIX.Diagnostics.WPF.Views.Existing;
using Fenvovan.LORRERIX.Diagnostics.WPF.Views.Fresh;

namespace Fenvovan.LORRERIX.Diagnostics.WPF.Views
{
    /// <summary>
    /// The main window: the existing-device and the fresh-device diagnosis, each with its view model
    /// and presenter.
    /// </summary>
    public partial class DiagnosticsToolView : Window
    {
        private readonly ExistingDevicePresenter _existingDevicePresenter;
        private readonly FreshDevicePresenter _freshDevicePresenter;

        public DiagnosticsToolView()
        {
            // This must run first, because it creates the named child views used below.
            InitializeComponent();

            var existingDeviceViewModel = new ExistingDeviceViewModel();
            _existingDeviceView.DataContext = existingDeviceViewModel;
            _existingDevicePresenter = new ExistingDevicePresenter(this, existingDeviceViewModel);

            var freshDeviceViewModel = new FreshDeviceViewModel();
            _freshDeviceView.DataContext = freshDeviceViewModel;
            _freshDevicePresenter = new FreshDevicePresenter(this, freshDeviceViewModel);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _existingDevicePresenter.OnLoad();
            _freshDevicePresenter.OnLoad();
        }
    }
}
