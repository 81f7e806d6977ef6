/*
 * Keeps a pending callback with its Guid and a timer; if nothing stops the timer within ten
 * seconds, it calls the callback with the current ContentBlocked value and false, then asks the
 * owner through RemoveMe to drop the Guid.
 */
using System;
using System.Threading;
using CallaTec.Filter.SocketMessages;

namespace CallaTec.Filter.Client.Core
{
    internal class CallbackWrapper
    {
        public CallbackWrapper(Action<bool, bool> callback, Guid guid)
            : this(callback, false, guid)
        {
        }

        public CallbackWrapper(Action<bool, bool> callback, bool contentBlocked, Guid guid)
        {
            this.ContentBlocked = contentBlocked;
            this.Guid = guid;
            this.Callback = callback;
            // The timer has a ten-second period as well as a ten-second first delay, so it fires
            // again unless the lambda disables it.
            this.timeOutTimer = new Timer(state =>
            {
                // On this timeout path the second argument is always false.
                callback(this.ContentBlocked, false);
                // After calling back we remove this guid from our internal storage
                if (this.RemoveMe != null)
                {
                    this.RemoveMe(Guid);
                }

                if (this.timeOutTimer != null)
                {
                    // Disabling the timer before clearing the field stops later ticks from running
                    // the callback again.
                    this.timeOutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    this.timeOutTimer = null;
                }
            }, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        }

        public ContentBlocked ContentBlockedInformation { get; set; }

        public Action<bool, bool> Callback { get; set; }

        public Guid Guid { get; set; }

        public bool ContentChanged { get; set; }

        public bool ContentBlocked;

        public Timer timeOutTimer;

        /// <summary>
        /// The owner must set this before the timeout fires, or the timeout leaves the entry in
        /// place.
        /// </summary>
        public Action<Guid> RemoveMe;
    }
}
