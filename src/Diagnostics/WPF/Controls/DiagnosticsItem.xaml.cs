/*
 * Code-behind for a WPF user control that shows one diagnostic result. It exposes the title, short
 * and long descriptions, an expand-by-default flag and an error level as dependency properties so
 * that markup can bind them. Only the error level has a change callback, which colours the
 * _indicator element according to the level string.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fenvovan.LORRERIX.Diagnostics.WPF.DTO;

namespace Fenvovan.LORRERIX.Diagnostics.WPF.Controls
{
    /// <summary>
    /// Interaction logic for DiagnosticsItem.xaml
    /// </summary>
    public partial class DiagnosticsItem : UserControl
    {
        public static readonly DependencyProperty ShortDescriptionProperty = DependencyProperty.Register("ShortDescription", typeof(string), typeof(DiagnosticsItem), new PropertyMetadata(null));
        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register("Description", typeof(string), typeof(DiagnosticsItem), new PropertyMetadata(null));
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(DiagnosticsItem), new PropertyMetadata(null));
        public static readonly DependencyProperty ExpandedByDefaultProperty = DependencyProperty.Register("ExpandedByDefault", typeof(bool), typeof(DiagnosticsItem), new PropertyMetadata(false));
        /// <summary>
        /// The default is null, and WPF runs the callback only when the value changes, so the
        /// indicator keeps its initial background until a level is first assigned.
        /// </summary>
        public static readonly DependencyProperty ErrorLevelProperty = DependencyProperty.Register("ErrorLevel", typeof(string), typeof(DiagnosticsItem), new PropertyMetadata(null, PropertyChangedCallback));
        
        public DiagnosticsItem()
        {
            InitializeComponent();
        }

        public string ShortDescription
        {
            get { return (string)GetValue(ShortDescriptionProperty); }
            set { SetValue(ShortDescriptionProperty, value); }
        }

        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public bool ExpandedByDefault
        {
            get { return (bool)GetValue(ExpandedByDefaultProperty); }
            set { SetValue(ExpandedByDefaultProperty, value); }
        }

        /// <summary>
        /// The callback is registered only for ErrorLevel, and d is always a DiagnosticsItem
        /// because the property is registered on that type.
        /// </summary>
        private static void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as DiagnosticsItem;
            // The new value is already stored when this runs, so reading ErrorLevel returns it.
            // Matching is case-sensitive: "ok", null or any unlisted string falls to the default
            // and shows a transparent indicator.
            switch (control.ErrorLevel)
            {
                case "OK":
                    control._indicator.Background = Brushes.Green;
                    break;
                case "WARNING":
                    control._indicator.Background = Brushes.Orange;
                    break;
                case "ERROR":
                    control._indicator.Background = Brushes.Red;
                    break;
                case "INFO":
                    control._indicator.Background = Brushes.CornflowerBlue;
                    break;
                default:
                    control._indicator.Background = Brushes.Transparent;
                    break;
            }
        }

        public string ErrorLevel
        {
            get { return (string)GetValue(ErrorLevelProperty); }
            set { SetValue(ErrorLevelProperty, value); }
        }
    }
}
