using System;
using CallaTec.MVVM;

namespace CallaTec.Filter.Server.MVVMLibrary.MVVM
{
    /// <summary>
    /// One editable setting of a settings page. Any property change but selection marks it
    /// changed, so edited, added and imported items are saved; AcceptChanges clears the mark.
    /// Setting IsSelected true raises Selected.
    /// </summary>
    public abstract class SettingViewModelBase : ViewModelBaseWithValidation
    {
        private bool _IsSelected;

        public event EventHandler Selected;

        public bool IsChanged { get; private set; }

        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                _IsSelected = value;
                OnPropertyChanged("IsSelected");
                if (value && Selected != null)
                    Selected(this, EventArgs.Empty);
            }
        }

        public void AcceptChanges()
        {
            IsChanged = false;
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            if (propertyName != "IsSelected")
                IsChanged = true;
            base.OnPropertyChanged(propertyName);
        }

        public abstract void Save();

        public abstract void Delete();
    }
}
