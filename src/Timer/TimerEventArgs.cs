/*
 * Carries the state object given at timer creation to each timer callback; State is set only by
 * the constructor.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.Skype.CallingApps.ServiceClients.Timer
{
    [ExcludeFromCodeCoverage]
    public class TimerEventArgs : EventArgs
    {
        public object State
        {
            get;
            private set;
        }

        public TimerEventArgs(object state)
        {
            this.State = state;
        }
    }
}
