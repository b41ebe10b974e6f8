// Stand-in for the maker's shared library Quatezo.Common, which cannot be had: only the two helpers
// that WebServerComponent calls, written from their callers.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Quatezo.Common.Utilities.DataBinding
{
    public static class DataBindingExtensions
    {
        /// <summary>
        /// Stores value in field and raises handler with sender, but only when the value changed.
        /// </summary>
        public static void SetAndNotifyIfChanged<T>(this object sender, ref T field, T value, EventHandler handler)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;

            field = value;
            handler?.Invoke(sender, EventArgs.Empty);
        }
    }
}

namespace Quatezo.Common.Utilities.Threading
{
    public static class SynchronizationContextExtensions
    {
        /// <summary>
        /// Queues the action on the context without waiting for it.
        /// </summary>
        public static void Post(this SynchronizationContext context, Action action)
        {
            context.Post(state => action(), null);
        }
    }
}
