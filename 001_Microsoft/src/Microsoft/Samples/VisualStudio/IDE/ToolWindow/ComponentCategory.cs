/*
 * Data model for the component tree. Each ComponentCategory holds an observable list of
 * ComponentItem entries and raises PropertyChanged when IsExpanded changes, so a bound tree node
 * follows expand or collapse changes made from code. ComponentItem is plain data with no change
 * notification, so its values should be set before it is added.
 */
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using System.ComponentModel;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public class ComponentCategory : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public ObservableCollection<ComponentItem> Components { get; set; }

        private bool _isExpanded;
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                // Notification fires only on a real change, so assigning the current value again
                // raises nothing.
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }
            }
        }

        public ComponentCategory()
        {
            // The list starts empty rather than null, so callers can add items right away and a
            // bound view sees each addition.
            Components = new ObservableCollection<ComponentItem>();
            _isExpanded = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class ComponentItem
    {
        public string Name { get; set; }
        public string ComponentName { get; set; }
        public bool CanCreate { get; set; }
        public string IconPath { get; set; }
        public string HeaderFile { get; set; }
        public BitmapSource IconImage { get; set; }
    }
}
