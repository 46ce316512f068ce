/*
 * Base class for view models: a setter calls OnPropertyChanged with the property's name so bound
 * controls read the value again.
 */
using System.ComponentModel;

namespace DALNEMEX.Core
{
    public class viewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
