/*
 * Stores an ID, a name and two flags for one item, and raises PropertyChanged after each property
 * assignment so a bound view can refresh.
 */
using System.ComponentModel;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings
{
    public class TLDViewModel : INotifyPropertyChanged
    {
        private int _ID;
        private string _Name;
        private bool _Allowed;
        private bool _IsSelected;
        

        public event PropertyChangedEventHandler PropertyChanged;

        public int ID
        {
            get
            {
                return _ID;
            }

            set
            {
                // Each setter stores the value and then notifies with the property's name as a
                // literal, even when the new value equals the old one, so renaming a property
                // means updating its string too.
                _ID = value;
                OnPropertyChanged("ID");
            }
        }

        public string Name
        {
            get
            {
                return _Name;
            }

            set
            {
                _Name = value;
                OnPropertyChanged("Name");
            }
        }

        public bool Allowed
        {
            get
            {
                return _Allowed;
            }

            set
            {
                _Allowed = value;
                OnPropertyChanged("Allowed");
            }
        }

        public bool IsSelected
        {
            get
            {
                return _IsSelected;
            }

            set
            {
                _IsSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call skips raising when no handler is attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


    }
}
