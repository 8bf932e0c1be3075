/*
 * Bindable state for the fresh-device screen: the result rows, their collection view, the Test
 * command, progress visibility, the current task name and the hostname. Every setter stores the
 * value and raises PropertyChanged with the property's name, even when the value is unchanged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Fenvovan.LORRERIX.Diagnostics.WPF.DTO;

namespace Fenvovan.LORRERIX.Diagnostics.WPF.Views.Fresh
{
    public class FreshDeviceViewModel: INotifyPropertyChanged
    {
        /// <summary>
        /// The collection is created up front so the presenters can Clear it before anything is
        /// assigned.
        /// </summary>
        private ObservableCollection<DiagnosticsItemDto> _items = new ObservableCollection<DiagnosticsItemDto>();
        private ICommand _testCommand;
        /// <summary>
        /// This defaults to Visibility.Visible, the enum's zero value, until CurrentTaskName is
        /// first set.
        /// </summary>
        private Visibility _progressVisibility;
        private string _currentTaskName;
        private string _hostname;
        private ICollectionView _collectionView;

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

        /// <summary>
        /// Assigning a new collection does not update a CollectionView that GetDefaultView already
        /// built from the old one.
        /// </summary>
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
                // Visibility is derived from the name. Null or empty collapses the progress area
                // and any other text shows it, so "ZeroConfig" gives Visible.
                ProgressVisibility = string.IsNullOrEmpty(_currentTaskName)? Visibility.Collapsed: Visibility.Visible;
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
        /// Property names are passed as literal strings, so each must match its property exactly
        /// for bindings to refresh.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
