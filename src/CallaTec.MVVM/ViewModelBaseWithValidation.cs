using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace CallaTec.MVVM
{
    /// <summary>
    /// View model that keeps validation messages per property and shows them to WPF through
    /// INotifyDataErrorInfo. A message added as a warning is shown like an error but leaves
    /// IsValid true: callers add warnings only where the bad value was not stored. Dispose drops
    /// every message.
    /// </summary>
    public abstract class ViewModelBaseWithValidation : ViewModelBase, INotifyDataErrorInfo
    {
        private readonly Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();
        private readonly Dictionary<string, List<string>> warnings = new Dictionary<string, List<string>>();

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public virtual bool IsValid
        {
            get { return errors.Count == 0; }
        }

        public bool HasErrors
        {
            // Warnings count here so WPF shows them as errors, while IsValid still ignores them.
            get { return errors.Count > 0 || warnings.Count > 0; }
        }

        public IEnumerable GetErrors(string propertyName)
        {
            // A null name, which WPF uses for object-level errors, always gets an empty list
            // because messages are kept only per property.
            List<string> list = new List<string>();
            if (propertyName != null && errors.ContainsKey(propertyName))
                list.AddRange(errors[propertyName]);
            if (propertyName != null && warnings.ContainsKey(propertyName))
                list.AddRange(warnings[propertyName]);
            return list;
        }

        protected void AddError(string propertyName, string error)
        {
            AddError(propertyName, error, false);
        }

        protected void AddError(string propertyName, string error, bool isWarning)
        {
            Dictionary<string, List<string>> target = isWarning ? warnings : errors;
            if (!target.ContainsKey(propertyName))
                target[propertyName] = new List<string>();
            // Adding the same message twice keeps one copy and raises no second ErrorsChanged.
            if (!target[propertyName].Contains(error))
            {
                target[propertyName].Add(error);
                OnErrorsChanged(propertyName);
            }
        }

        protected void RemoveError(string propertyName, string error)
        {
            // The non-short-circuit | runs both removals, so a message held as both error and
            // warning leaves both lists.
            bool removed = Remove(errors, propertyName, error) | Remove(warnings, propertyName, error);
            if (removed)
                OnErrorsChanged(propertyName);
        }

        private static bool Remove(Dictionary<string, List<string>> messages, string propertyName, string error)
        {
            if (!messages.ContainsKey(propertyName) || !messages[propertyName].Remove(error))
                return false;
            // Empty lists are dropped so that IsValid and HasErrors, which test the dictionary
            // counts, turn back once the last message goes.
            if (messages[propertyName].Count == 0)
                messages.Remove(propertyName);
            return true;
        }

        protected override void OnDispose()
        {
            // No ErrorsChanged is raised for the cleared messages.
            errors.Clear();
            warnings.Clear();
            base.OnDispose();
        }

        private void OnErrorsChanged(string propertyName)
        {
            // Copying the handler first means an unsubscribe on another thread cannot leave a null
            // delegate to be invoked.
            EventHandler<DataErrorsChangedEventArgs> handler = this.ErrorsChanged;
            if (handler != null)
                handler(this, new DataErrorsChangedEventArgs(propertyName));
        }
    }
}
