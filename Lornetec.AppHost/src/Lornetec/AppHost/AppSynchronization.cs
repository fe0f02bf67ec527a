/*
 * Provides per-product signals shared between processes: a single-instance mutex and a
 * manual-reset AppReady event. Both are named under Local\ from productName, so processes of the
 * same product in one session find the same objects.
 */
using System;
using System.Threading;
using Lornetec.Utilities.NetFramework;

namespace Lornetec.AppHost
{
    public sealed class AppSynchronization : IDisposable
    {
        public AppSynchronization(string productName)
        {
            mutexName = $@"Local\{productName}.SingleInstanceMutex";
            // createdNew is discarded, so this process shares the one event whether it created it
            // or opened it. Once set, the event stays signalled for every waiter.
            appReadyEvent = new EventWaitHandle(
                initialState: false,
                mode: EventResetMode.ManualReset,
                name: $@"Local\{productName}.AppReady",
                createdNew: out _);
        }

        public bool TryAcquireSingleInstanceMutex(TimeSpan timeOut) =>
            MutexWrapper.TryAcquire(mutexName, timeOut, ref mutex);

        public void ReleaseSingleInstanceMutex()
        {
            // Clearing the field lets a later TryAcquire start from nothing.
            mutex?.Dispose();
            mutex = null;
        }

        public WaitHandle AppReady => appReadyEvent;

        public void MarkAppAsReady() => appReadyEvent.Set();

        public void Dispose()
        {
            mutex?.Dispose();
            appReadyEvent.Dispose();
        }


        private readonly string mutexName;
        private readonly EventWaitHandle appReadyEvent;
        private MutexWrapper? mutex;
    }
}
