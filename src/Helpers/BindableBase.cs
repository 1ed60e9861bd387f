/*
 * Base for view-model classes that raise PropertyChanged; a subclass calls NotifyPropertyChanged
 * with a property name after changing that property.
 */
using System.ComponentModel;

namespace CompanyHub.Helpers
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            // Copied to a local first, so a handler removed between the null check and the call
            // cannot cause a null call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
