/*
 * Base for objects raising INotifyPropertyChanged. Setters call OnPropertyChanged, and the
 * compiler supplies the calling member's name when no name is passed.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Selrolia.WindowsPhone.ViewModels
{
    public class NotifyBase : INotifyPropertyChanged
    {
        protected void OnPropertiesChanged(params string[] properties)
        {
            foreach (string property in properties)
            {
                OnPropertyChanged(property);
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string property = "")
        {
            // The local copy keeps the handler from going null between the check and the call.
            var ev = PropertyChanged;
            if (ev != null) ev(this, new PropertyChangedEventArgs(property));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
