using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DorriRa.ViewModels
{
    /// <summary>
    /// SetValue stores the value and raises PropertyChanged for the calling property, so the
    /// bindings follow the view model.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void SetValue<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
