/*
 * Holds the bindable state of the existing-device view: the check results, a collection view, the
 * test command, the progress display and the hostname. Every setter stores the value and raises
 * PropertyChanged unconditionally, even when the value has not changed. No setter validates its
 * value.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Fenvovan.LORRERIX.Diagnostics.WPF.DTO;

namespace Fenvovan.LORRERIX.Diagnostics.WPF.Views.Existing
{
    /// <summary>
    /// Bindable state for the existing-device view. Each setter raises PropertyChanged with a literal
    /// name, so the names must match the property names exactly.
    /// </summary>
    public class ExistingDeviceViewModel: INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as an empty collection, so bindings see a list before any check runs. Replacing
        /// the collection notifies through the setter; adding items relies on the collection's own
        /// change events.
        /// </summary>
        private ObservableCollection<DiagnosticsItemDto> _items = new ObservableCollection<DiagnosticsItemDto>();
        private ICommand _testCommand;
        private Visibility _progressVisibility;
        private string _currentTaskName;
        private string _hostname;
        /// <summary>
        /// Nothing here derives this from Items; whoever replaces Items must set this again if the
        /// two are meant to match.
        /// </summary>
        private ICollectionView _collectionView;
        private bool _isIndeterminate;
        private int _percent;

        #region Bindings
        public ICollectionView CollectionView
        {
            get { return _collectionView; }
            set
            {
                _collectionView = value;
                OnPropertyChanged("CollectionView");
            }
        }

        public ObservableCollection<DiagnosticsItemDto> Items
        {
            get { return _items; }
            set
            {
                _items = value;
                OnPropertyChanged("Items");
            }
        }
        

        public ICommand TestCommand
        {
            get
            {
                return _testCommand;
            }
            set
            {
                _testCommand = value;
                OnPropertyChanged("TestCommand");
            }
        }

        /// <summary>
        /// The default Visibility is Visible, so the progress display shows until a presenter sets
        /// it otherwise.
        /// </summary>
        public Visibility ProgressVisibility
        {
            get { return _progressVisibility; }
            set
            {
                _progressVisibility = value;
                OnPropertyChanged("ProgressVisibility");
            }
        }

        public string CurrentTaskName
        {
            get { return _currentTaskName; }
            set
            {
                _currentTaskName = value;
                OnPropertyChanged("CurrentTaskName");
            }
        }

        public bool IsIndeterminate
        {
            get { return _isIndeterminate; }
            set
            {
                _isIndeterminate = value;
                OnPropertyChanged("IsIndeterminate");
            }
        }

        /// <summary>
        /// No range is enforced here; a bound ProgressBar coerces the value to its own Minimum and
        /// Maximum.
        /// </summary>
        public int Percent
        {
            get { return _percent; }
            set
            {
                _percent = value;
                OnPropertyChanged("Percent");
            }
        }

        public string Hostname
        {
            get { return _hostname; }
            set
            {
                _hostname = value;
                OnPropertyChanged("Hostname");
            }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// PropertyChanged is null until a binding subscribes, hence the null-conditional call.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
