using System.ComponentModel;

namespace prilaRix
{
    /// <summary>
    /// Base of the bound row models: raises PropertyChanged for the property a setter names.
    /// </summary>
    public class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
