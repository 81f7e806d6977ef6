/*
 * Base for notification detail view models, offering an overridable completion event and a removal
 * event raised on demand.
 */
using System;
using CallaTec.MVVM;

namespace CallaTec.Filter.Server.MVVMLibrary.MVVM
{
    public class NotificationDetailsViewModelBase : ViewModelBase
    {
        public virtual event EventHandler OperationComplate;
        public event EventHandler NotificationRemoved;

        public virtual void RemovedNotification()
        {
            // Without subscribers the call does nothing.
            if (NotificationRemoved != null)
            {
                NotificationRemoved(this, EventArgs.Empty);
            }
        }
    }
}
