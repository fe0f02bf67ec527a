/*
 * Routes work onto the WPF application dispatcher. Each member reads
 * Application.Current.Dispatcher afresh instead of caching it, so it acts on whichever application
 * is current at the time of the call.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Lornetec.Utilities.NetFramework.Windows;

namespace Lornetec.AppHost
{
    public sealed class AppHostDispatcherWrapper : IDispatcherWrapper
    {
        public T Run<T>(Func<T> func)
        {
            Dispatcher? c = Application.Current.Dispatcher;
            // Invoke blocks the caller until func has run on the dispatcher thread, then hands
            // back its result.
            return c.Invoke(func);
        }

        public void Run(Action action)
        {
            Dispatcher? c = Application.Current.Dispatcher;
            c.Invoke(action);
        }

        public bool CheckAccess()
        {
            Dispatcher? c = Application.Current.Dispatcher;
            return c.CheckAccess();
        }

        /// <summary>
        /// Queues the action and returns at once. The Background default puts it below pending
        /// input and rendering work.
        /// </summary>
        public void BeginInvoke(Action action, DispatcherPriority priority = DispatcherPriority.Background)
        {
            Dispatcher? c = Application.Current.Dispatcher;
            c.BeginInvoke(action, priority);
        }

        public void BeginInvoke<T>(Action<T> action, T arg, DispatcherPriority priority = DispatcherPriority.Background)
        {
            Dispatcher? c = Application.Current.Dispatcher;
            c.BeginInvoke(action, priority, arg);
        }
    }
}
