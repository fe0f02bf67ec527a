/*
 * Declares how work is put onto the UI thread. Calls can run and wait, with or without a result,
 * or be queued at a chosen priority, and there is a check for being on that thread.
 */
using System;
using System.Windows.Threading;

namespace Lornetec.Utilities.NetFramework.Windows
{
    /// <summary>
    /// Runs work on the application's UI thread.
    /// </summary>
    public interface IDispatcherWrapper
    {
        T Run<T>(Func<T> func);

        void Run(Action action);

        bool CheckAccess();

        void BeginInvoke(Action action, DispatcherPriority priority = DispatcherPriority.Background);

        void BeginInvoke<T>(Action<T> action, T arg, DispatcherPriority priority = DispatcherPriority.Background);
    }
}
