/*
 * Gives each process in a session its own named auto-reset event, keyed by the process's registry
 * Id. Any process can then signal the events of all others and, optionally, its own. The registry
 * supplies the Id at construction and the list to signal in Trigger. A separate named mutex per
 * handle name serialises event creation and signalling across processes. Callers wait on
 * WaitHandle, and each set releases one waiter. If the mutex cannot be taken at construction, the
 * event is unnamed, other processes cannot reach it, and Trigger signals only the own event.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace QuareFen.Windows.Threading
{
    public sealed class SharedEventWaitHandle : IDisposable
    {
        /// <summary>
        /// Milliseconds to wait for the mutex (60 s) before going on without it.
        /// </summary>
        const int mutexWaitTimeout = 60000;
        const int EventHandleNameMaxLength = 256;

        readonly IProcessRegistry processRegistry;
        readonly object disposeLock = new object();

        EventWaitHandle localWaitHandle;
        /// <summary>
        /// Volatile so that a Dispose on one thread is seen by CheckDisposed on other threads.
        /// </summary>
        volatile bool disposedValue;
        /// <summary>
        /// Set once during construction. When true, Trigger never takes the mutex or signals other
        /// processes.
        /// </summary>
        bool mutexAcquireFailedOnInitialization;
        Mutex mutex;

        /// <summary>
        /// Reads the registry's current registration, whose Id names this process's event. An empty
        /// or null name throws ArgumentNullException.
        /// </summary>
        public SharedEventWaitHandle(string name, IProcessRegistry processRegistry)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            Name = name;
            this.processRegistry = processRegistry;

            mutex = new Mutex(false, GenerateMutexName(Name));


            localWaitHandle = CreateLocalEventWaitHandle();
        }

        /// <summary>
        /// Under the mutex, opens or creates the named event for this process's Id. If the mutex
        /// times out, it falls back to an unnamed event that only this process can signal.
        /// </summary>
        private EventWaitHandle CreateLocalEventWaitHandle()
        {
            var currentProcessRegistration = processRegistry.CurrentProcessRegistration;

            var hasMutexBeenAcquired = this.AcquireInterProcessMutex();
            mutexAcquireFailedOnInitialization = !hasMutexBeenAcquired;

            try
            {
                if (!mutexAcquireFailedOnInitialization)
                {
                    return
                                    new EventWaitHandle(false, EventResetMode.AutoReset,
                                        GenerateWaitHandleName(Name, currentProcessRegistration.Id), out var createdNew);
                }
                else
                {
                    return
                                    new EventWaitHandle(false, EventResetMode.AutoReset);
                }
            }
            finally
            {
                ReleaseInterProcessMutex(hasMutexBeenAcquired);
            }
        }

        public string Name { get; }
        public WaitHandle WaitHandle
        {
            get
            {
                CheckDisposed();

                return localWaitHandle;
            }
        }

        /// <summary>
        /// Under the mutex, signals the event of every registered process other than this one,
        /// skipping any whose event does not exist. It then sets the own event unless
        /// suppressSelfHandler is true. The own Set runs even without the mutex, and a handle
        /// disposed in the meantime is ignored.
        /// </summary>
        public void Trigger(bool suppressSelfHandler = false)
        {
            CheckDisposed();

            // Fetched before this handle's mutex is taken. GetProcesses uses the registry's own
            // mutex and may return a list cached up to 500 ms earlier.
            var processRegistrations = processRegistry.GetProcesses();

            var currentProcessRegistration = processRegistry.CurrentProcessRegistration;


            RuntimeHelpers.PrepareConstrainedRegions();

            var hasMutexBeenAcquired = false;

            if (!mutexAcquireFailedOnInitialization)
                hasMutexBeenAcquired = AcquireInterProcessMutex();

            try
            {
                if (hasMutexBeenAcquired)
                {
                    foreach (var processRegistration in processRegistrations)
                    {
                        // Compared by Id, so this process is skipped even if its stored flags
                        // differ.
                        if (processRegistration != currentProcessRegistration)
                        {
                            EventWaitHandle? processWaitHandle = null;

                            try
                            {
                                // Null means no process holds that event, so there is no listener
                                // to wake.
                                processWaitHandle = GetListenerWaitHandle(processRegistration);
                                if (processWaitHandle == null)
                                    continue;
                                processWaitHandle.Set();
                            }
                            finally
                            {
                                processWaitHandle?.Dispose();
                            }
                        }
                    }
                }

                if (!suppressSelfHandler)
                {
                    try
                    {
                        localWaitHandle.Set();
                    }
                    catch (ObjectDisposedException) { }
                }
            }
            finally
            {
                ReleaseInterProcessMutex(hasMutexBeenAcquired);
            }
        }

        private static string EnsureLessThanOrEqualMaxLength(string eventHandleName)
        {
            if (eventHandleName.Length > EventHandleNameMaxLength)
            {
                eventHandleName = eventHandleName.Substring(0, EventHandleNameMaxLength);
            }
            return eventHandleName;
        }

        private static string GenerateMutexName(string name)
        {
            return EnsureLessThanOrEqualMaxLength(@"Local\mutex-" + name);
        }

        /// <summary>
        /// Name and Id are joined without a separator. For example, q and 12 give
        /// Local\wait-handle-q12.
        /// </summary>
        private static string GenerateWaitHandleName(string name, long memberId)
        {
            return EnsureLessThanOrEqualMaxLength(@"Local\wait-handle-" + name + memberId);
        }

        /// <summary>
        /// Throws if disposed. An abandoned mutex counts as acquired, and a timeout returns false.
        /// </summary>
        bool AcquireInterProcessMutex()
        {
            CheckDisposed();


            try
            {
                return mutex.WaitOne(mutexWaitTimeout);
            }
            catch (AbandonedMutexException)
            {
                // The previous owner had gone without releasing the mutex,
                // now we can claim the ownership and continue safely.

                return true;
            }
        }

        /// <summary>
        /// Throws if already disposed. Otherwise it releases only when this call's acquire
        /// succeeded.
        /// </summary>
        void ReleaseInterProcessMutex(bool hasMutexBeenAcquired)
        {
            CheckDisposed();

            if (hasMutexBeenAcquired && !disposedValue)
            {
                try
                {
                    mutex?.ReleaseMutex();
                }
                catch (ObjectDisposedException)
                {
                    // Even though the check for mutex != null is present,
                    // world is world and things around you may fail
                    // This is probably as we close application, and something
                    // Disposes wait handle after we've started waiting for this method
                }
            }
        }

        void CheckDisposed()
        {
            if (disposedValue)
                throw new ObjectDisposedException(GetType().FullName);
        }

        /// <summary>
        /// Opens another process's event. If the open had to create it, no process owns it, so the
        /// handle is closed and null is returned.
        /// </summary>
        private EventWaitHandle? GetListenerWaitHandle(ProcessRegistration processRegistration)
        {
            EventWaitHandle? processWaitHandle = null;
            RuntimeHelpers.PrepareConstrainedRegions();

            try
            {
                processWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset,
                    GenerateWaitHandleName(Name, processRegistration.Id), out var createdNew);

                if (createdNew)
                {
                    processWaitHandle.Dispose();
                    processWaitHandle = null;
                }

                return processWaitHandle;
            }
            catch
            {
                processWaitHandle?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The lock makes concurrent Dispose calls run the body only once. From the finalizer only
        /// the flag is set, because the handles may already have been finalized.
        /// </summary>
        void Dispose(bool disposing)
        {
            lock (disposeLock)
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        localWaitHandle?.Dispose();
                        mutex?.Dispose();
                    }

                    disposedValue = true;
                }
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        ~SharedEventWaitHandle()
        {
            Dispose(false);
        }
    }
}
