/*
 * Keeps a list of live processes in a named shared-memory block guarded by a named mutex, so that
 * cooperating processes in one session can see each other and publish 64-bit flags. The block
 * holds an 8-byte version, a 4-byte count and then the packed ProcessRegistration records. Every
 * read and write of the block happens while the mutex is held. Each process registers on
 * construction and keeps a named event open for its entry, and GetProcesses drops any entry whose
 * event no longer exists. If the mutex cannot be taken at construction, the instance runs alone
 * with an Id 0 registration and never touches shared memory.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace QuareFen.Windows.Threading
{
    public sealed class ProcessRegistry : IProcessRegistry, IDisposable
    {
        /// <summary>
        /// Milliseconds to wait for the registry mutex (60 s). On timeout, the operation goes on
        /// without the lock and skips its shared-memory work.
        /// </summary>
        const int mutexWaitTimeout = 60000;
        /// <summary>
        /// Kernel object names are cut to this many characters by EnsureLessThanOrEqualMaxLength.
        /// </summary>
        const int EventHandleNameMaxLength = 256;

        readonly object flagsLock = new object();
        readonly int processType;
        readonly MemoryMappedFile registrationsMemory;
        readonly string registrationLockName;
        readonly string registrationsName;
        /// <summary>
        /// Set once in the constructor. When true, no memory is mapped, and flag changes and
        /// GetProcesses use only currentProcessRegistration.
        /// </summary>
        readonly bool registrationMutexFailOnInitialization;

        /// <summary>
        /// The entry this process wrote to shared memory. It stays Null when registration did not
        /// happen, which UnregisterSelf checks.
        /// </summary>
        ProcessRegistration localRegistration;
        /// <summary>
        /// Kept open for the life of the registration, so other processes that open the same name
        /// find it existing and treat this entry as alive.
        /// </summary>
        EventWaitHandle localWaitHandle;
        Mutex registrationMutex;
        /// <summary>
        /// The last list read or written. The field is replaced whole, so a reader that copies it
        /// gets a stable snapshot.
        /// </summary>
        ImmutableArray<ProcessRegistration> processRegistrationsCache = ImmutableArray<ProcessRegistration>.Empty;
        /// <summary>
        /// Time of the last cache refresh. GetProcesses serves the cache for 500 ms after it.
        /// </summary>
        DateTime lastRegistryRead;
        /// <summary>
        /// Version of the block that was last read. Starting at -1 makes the first read always
        /// load, because writes only ever store a version of 0 or higher.
        /// </summary>
        long cacheVersionId = -1;
        /// <summary>
        /// What CurrentProcessRegistration returns, including the latest flags. In lock-failure
        /// mode it is the only entry.
        /// </summary>
        ProcessRegistration currentProcessRegistration;

        public ProcessRegistry(string name, int processType, int capacity = 1024)
        {
            Name = name;
            this.processType = processType;
            Capacity = capacity;

            localRegistration = ProcessRegistration.Null;

            RuntimeHelpers.PrepareConstrainedRegions();

            registrationsName = GenerateRegistrationSharedMemoryFileName(name);
            registrationLockName = GenerateRegistrationLockName(name);
            // Named mutex shared by all instances in the session that use the same name. It is
            // created unowned and taken explicitly below.
            registrationMutex = new Mutex(false, registrationLockName);

            var hasMutexBeenAcquired = AcquireRegistrationMutex();

            // No need to do any cleanup on dead processes if we can't get mutex lock.
            registrationMutexFailOnInitialization = !hasMutexBeenAcquired;


            try
            {
                try
                {
                    if (hasMutexBeenAcquired)
                    {
                        // The view is sized as 12 header bytes (8 version, 4 count) plus room for
                        // Capacity records. An existing block with this name is opened rather than
                        // recreated.
                        registrationsMemory = MemoryMappedFile.CreateOrOpen(registrationsName, 12 + capacity * Marshal.SizeOf<ProcessRegistration>(),
                            MemoryMappedFileAccess.ReadWrite, MemoryMappedFileOptions.None, HandleInheritability.None);

                        // Must run while the mutex is held, because it reads, extends and rewrites
                        // the shared list.
                        RegisterSelf();
                    }
                }
                finally
                {
                    ReleaseRegistrationMutex(hasMutexBeenAcquired);
                }
            }
            catch
            {
                // On a failure such as a full registry, the mutex is released first. Dispose then
                // undoes any partial registration and closes the mutex before the exception is
                // rethrown.
                Dispose();

                throw;
            }
            // Without the lock there is no shared Id to claim, so the process stands alone with Id
            // 0.
            if(registrationMutexFailOnInitialization)
                currentProcessRegistration = CreateCurrentProcessRegistration(0);
        }

        public string Name { get; }

        public int Capacity { get; }

        bool disposedValue; // To detect redundant calls

        /// <summary>
        /// Unregisters before closing the mutex, because UnregisterSelf needs the mutex. A second
        /// call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (!disposedValue)
            {
                UnregisterSelf();

                registrationMutex.Dispose();

                disposedValue = true;
            }
        }

        public ProcessRegistration CurrentProcessRegistration { get => currentProcessRegistration; }

        /// <summary>
        /// Bitwise OR: flags 0b0101 set with 0b0010 become 0b0111.
        /// </summary>
        public void SetCurrentProcessFlags(ulong flags)
        {
            ModifyCurrentProcessFlags(currentFlags => currentFlags | flags);
        }
        /// <summary>
        /// AND with the complement: flags 0b0111 cleared with 0b0100 become 0b0011.
        /// </summary>
        public void ClearCurrentProcessFlags(ulong flags)
        {
            ModifyCurrentProcessFlags(currentFlags => currentFlags & ~flags);
        }
        /// <summary>
        /// Applies flagAction to this process's entry. In lock-failure mode only the local copy
        /// changes, under flagsLock. Otherwise the shared list is reread under the mutex and the
        /// entry with this process's Id is replaced. Memory is rewritten only if the flags actually
        /// changed. If the mutex times out, nothing changes.
        /// </summary>
        private void ModifyCurrentProcessFlags(Func<ulong,ulong> flagAction)
        {
            if (registrationMutexFailOnInitialization)
            {
                lock (flagsLock)
                    if (this.TryChangeRegistrationFlags(currentProcessRegistration, flagAction, out var changedProcessRegistration))
                        currentProcessRegistration = changedProcessRegistration;
                return;
            }
            var hasMutexBeenAcquired = AcquireRegistrationMutex();

            var isRegistryModified = false;

            try
            {
                if (hasMutexBeenAcquired)
                {
                    // Copied to an array so the matching entry can be swapped in place.
                    var processRegistrations = ReadProcessRegistrations().ToArray();
                    for (var index = 0; index < processRegistrations.Length; index++)
                    {
                        var processRegistration = processRegistrations[index];

                        // Equality compares Id only, so the entry is found even when its stored
                        // flags differ from the local copy.
                        if (processRegistration == localRegistration)
                        {
                            isRegistryModified = TryChangeRegistrationFlags(processRegistration, flagAction, out var changedProcessRegistration);
                            if (isRegistryModified)
                                processRegistrations[index] = currentProcessRegistration = changedProcessRegistration;
                        }
                    }


                    // The cache is refreshed even when nothing changed, so GetProcesses can reuse
                    // this read for the next 500 ms.
                    UpdateProcessRegistrationCache(processRegistrations);

                    if (isRegistryModified)
                        WriteRegistrations(processRegistrationsCache);
                }
            }
            finally
            {
                ReleaseRegistrationMutex(hasMutexBeenAcquired);
            }

            
        }
        /// <summary>
        /// Returns true and a copy carrying the new flags when flagAction changes them. Otherwise
        /// it returns false and the input as is. Id, Type and Pid are carried over.
        /// </summary>
        private bool TryChangeRegistrationFlags(ProcessRegistration processRegistration, Func<ulong, ulong> flagAction, out ProcessRegistration changedProcessRegistration)
        {
            var currentFlags = processRegistration.Flags;
            var modifiedFlags = flagAction(processRegistration.Flags);
            bool isRegistryModified = currentFlags != modifiedFlags;
            if (isRegistryModified)
            {
                changedProcessRegistration = new ProcessRegistration(
                       processRegistration.Id, processRegistration.Type,
                       processRegistration.Pid, modifiedFlags);
                return isRegistryModified;
            }
            changedProcessRegistration = processRegistration;
            return isRegistryModified;
        }

        /// <summary>
        /// A container is turned into an array without its removed entries. The refresh time is
        /// stamped in both cases.
        /// </summary>
        private void UpdateProcessRegistrationCache(IEnumerable<ProcessRegistration> processRegistrations)
        {
            if (processRegistrations is ProcessRegistrationContainer container)
            {
                processRegistrationsCache = container.GetImmutableArray();
            }
            else
            {
                processRegistrationsCache = ImmutableArray.ToImmutableArray(processRegistrations);
            }

            lastRegistryRead = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns the cached list if it is non-empty and was refreshed within the last 500 ms.
        /// Otherwise it rereads the list under the mutex and probes each entry's named event. An
        /// event that had to be newly created means no process holds it, so that entry is dropped
        /// and the shorter list is written back. On mutex timeout the stale cache is returned. In
        /// lock-failure mode only the own registration is returned.
        /// </summary>
        public IEnumerable<ProcessRegistration> GetProcesses()
        {
            bool isRegistryModified = false;

            RuntimeHelpers.PrepareConstrainedRegions();

            Thread.MemoryBarrier();

            // Example: a read at time t ms is reused until t + 500. An empty cache is never
            // reused, so an empty registry is always reread.
            if (lastRegistryRead.AddMilliseconds(500) > DateTime.UtcNow)
            {
                var processRegistrationsCache = this.processRegistrationsCache;

                if (processRegistrationsCache.Length > 0)
                {
                    return processRegistrationsCache;
                }
            }

            if (registrationMutexFailOnInitialization)
                return new ProcessRegistration[] { currentProcessRegistration };

            var hasMutexBeenAcquired = AcquireRegistrationMutex();

            try
            {
                if (hasMutexBeenAcquired)
                {
                    // The container copies the items only on the first removal, so a pass with no
                    // dead entries returns the array it read.
                    var processRegistrations = new ProcessRegistrationContainer(ReadProcessRegistrations());
                    var registrationCount = processRegistrations.Count;

                    for (var i = 0; i < registrationCount; i++)
                    {
                        var processRegistration = processRegistrations[i];
                        var isLocalRegistration = processRegistration == localRegistration;

                        EventWaitHandle? processWaitHandle = null;

                        try
                        {
                            // The own entry is opened with isLocalRegistration true, so it is
                            // never seen as dead. Other entries come back null when their event no
                            // longer exists.
                            processWaitHandle = GetRegistrationWaitHandle(processRegistration.Id, isLocalRegistration);
                            if (processWaitHandle == null)
                            {
                                processRegistrations.RemoveAt(i);
                                isRegistryModified = true;
                            }
                        }
                        finally
                        {
                            // Probe handles are closed at once. Only the registering process keeps
                            // its own event open.
                            processWaitHandle?.Dispose();
                        }
                    }

                    UpdateProcessRegistrationCache(processRegistrations);

                    if (isRegistryModified)
                        WriteRegistrations(processRegistrationsCache);
                }

                // Holds the list just written, or the previous cache if the mutex was not
                // acquired.
                return processRegistrationsCache;
            }
            finally
            {
                ReleaseRegistrationMutex(hasMutexBeenAcquired);
            }
        }

        /// <summary>
        /// Names longer than 256 characters keep only their first 256.
        /// </summary>
        private static string EnsureLessThanOrEqualMaxLength(string eventHandleName)
        {
            if (eventHandleName.Length > EventHandleNameMaxLength)
            {
                eventHandleName = eventHandleName.Substring(0, EventHandleNameMaxLength);
            }
            return eventHandleName;
        }

        private static string GenerateRegistrationLockName(string name)
        {
            return EnsureLessThanOrEqualMaxLength(@"Local\registration.lock." + name);
        }
        private static string GenerateRegistrationSharedMemoryFileName(string name)
        {
            return EnsureLessThanOrEqualMaxLength(@"Local\shared.memory." + name);
        }
        /// <summary>
        /// Name and Id are joined without a separator. For example, name q and Id 12 give
        /// Local\wait.handle.q12.
        /// </summary>
        private static string GenerateRegistrationWaitHandleName(string name, long memberId)
        {
            return EnsureLessThanOrEqualMaxLength(@"Local\wait.handle." + name + memberId);
        }

        /// <summary>
        /// Waits up to 60 s. An abandoned mutex, left by a process that ended while holding it,
        /// counts as acquired because ownership passes to the caller.
        /// </summary>
        bool AcquireRegistrationMutex()
        {
            try
            {
                return registrationMutex.WaitOne(mutexWaitTimeout);
            }
            catch (AbandonedMutexException)
            {
                return true;
            }
        }

        /// <summary>
        /// Releases only when the matching acquire succeeded, so callers pass the result of
        /// AcquireRegistrationMutex straight through.
        /// </summary>
        void ReleaseRegistrationMutex(bool hasMutexBeenAcquired)
        {
            if (hasMutexBeenAcquired)
            {
                registrationMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Needs the mutex and mapped memory. It refuses to register when the list is at Capacity.
        /// It then claims an Id one past the version it just read, creates and keeps its event, and
        /// writes the list back sorted by Id. Example: on a fresh block the read sees version 0, so
        /// the Id is 1 and the write stores version 1; the next process reads 1 and takes Id 2.
        /// </summary>
        void RegisterSelf()
        {
            var localRegistrations = new List<ProcessRegistration>(ReadProcessRegistrations());

            if (localRegistrations.Count >= Capacity)
            {
                throw new InvalidOperationException("Cannot register self with ProcessRegistry" +
                        " - no more room in the shared memory's registration list. Increase capacity.");
            }

            var registrationId = cacheVersionId + 1;

            // Held open for the registration's lifetime. Without it, GetProcesses in other
            // processes would drop this entry as dead.
            localWaitHandle = GetRegistrationWaitHandle(registrationId, true);

            currentProcessRegistration = CreateCurrentProcessRegistration(registrationId);

            localRegistration = currentProcessRegistration;

            localRegistrations.Add(localRegistration);

            localRegistrations.Sort(ProcessRegistrationComparer.Instance);

            WriteRegistrations(localRegistrations.ToArray());
        }

        private ProcessRegistration CreateCurrentProcessRegistration(long registrationId)
        {
            return new ProcessRegistration(
                   registrationId, processType,
                   Process.GetCurrentProcess().Id, 0);
        }

        /// <summary>
        /// Opens or creates the event for an Id. For a non-local Id whose event had to be created,
        /// no live process owns it, so the new handle is closed and null is returned. The local
        /// case keeps the handle either way. On an exception the handle is closed and the exception
        /// rethrown.
        /// </summary>
        private EventWaitHandle? GetRegistrationWaitHandle(long registrationId, bool isLocalRegistration)
        {
            EventWaitHandle? processWaitHandle = null;
            RuntimeHelpers.PrepareConstrainedRegions();

            try
            {
                processWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset,
                    GenerateRegistrationWaitHandleName(this.Name, registrationId), out var createdNew);

                if (!isLocalRegistration)
                {
                    if (createdNew)
                    {
                        processWaitHandle.Dispose();
                        processWaitHandle = null;
                    }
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
        /// Removes the own entry by Id, closes the own event and then unmaps the memory, all under
        /// the mutex. Nothing happens if the lock cannot be taken or the memory was never mapped.
        /// </summary>
        private void UnregisterSelf()
        {
            RuntimeHelpers.PrepareConstrainedRegions();

            var hasAcquiredMutex = this.AcquireRegistrationMutex();

            try
            {
                if (hasAcquiredMutex && registrationsMemory != null)
                {
                    var registrations = ReadProcessRegistrations().ToList();

                    if (localRegistration != ProcessRegistration.Null && registrations.Contains(localRegistration))
                    {
                        registrations.Remove(localRegistration);
                    }

                    if (localWaitHandle != null)
                    {
                        localWaitHandle.Dispose();
                        localWaitHandle = null;
                    }


                    // The write stores a newer version, so other processes reload a list without
                    // this entry on their next read.
                    WriteRegistrations(registrations);

                    // Unmapped last, after the final write that needs it.
                    registrationsMemory?.Dispose();
                }
            }
            finally
            {
                ReleaseRegistrationMutex(hasAcquiredMutex);
            }
        }

        /// <summary>
        /// Returns the shared list when its version is newer than the last one read, otherwise the
        /// cache. Callers hold the mutex.
        /// </summary>
        ImmutableArray<ProcessRegistration> ReadProcessRegistrations()
        {
            if (!ReadProcessRegistrationsFromSharedMemoryIfUpdated(out var processRegistrationResult))
                processRegistrationResult = processRegistrationsCache;
            Thread.MemoryBarrier();
            return processRegistrationResult;
        }

        /// <summary>
        /// Reads the 8-byte version at offset 0. Only if it exceeds cacheVersionId does it read the
        /// 4-byte count at offset 8 and that many records from offset 12, then record the new
        /// version. Returns false and an empty result when nothing is newer.
        /// </summary>
        bool ReadProcessRegistrationsFromSharedMemoryIfUpdated(out ImmutableArray<ProcessRegistration> processRegistrationResult)
        {
            int registrationCount;
            var hasUpdated = false;
            var startOfMetaInformation = 0;
            processRegistrationResult = ImmutableArray<ProcessRegistration>.Empty;

            using (var accessor = this.registrationsMemory.CreateViewAccessor())
            {
                var versionId = accessor.ReadInt64(startOfMetaInformation);
                startOfMetaInformation += 8;
                if (versionId > cacheVersionId)
                {
                    registrationCount = accessor.ReadInt32(startOfMetaInformation);
                    startOfMetaInformation += 4;

                    var registrationsArray = new ProcessRegistration[registrationCount];
                    accessor.ReadArray(startOfMetaInformation, registrationsArray, 0, registrationCount);

                    cacheVersionId = versionId;
                    hasUpdated = true;

                    processRegistrationResult = ImmutableArray.ToImmutableArray(registrationsArray);
                }
            }

            return hasUpdated;
        }

        /// <summary>
        /// Writes a version one past the last one read, then the count and the records in the same
        /// layout. cacheVersionId is not advanced here, so this instance's next read also sees a
        /// newer version and reloads.
        /// </summary>
        void WriteRegistrations(IEnumerable<ProcessRegistration> processRegistrations)
        {
            var startOfMetaInformation = 0;
            using (var accessor = registrationsMemory.CreateViewAccessor())
            {
                accessor.Write(startOfMetaInformation, cacheVersionId + 1);
                startOfMetaInformation += 8;
                accessor.Write(startOfMetaInformation, processRegistrations.Count());
                startOfMetaInformation += 4;
                accessor.WriteArray(startOfMetaInformation, processRegistrations.ToArray(), 0, processRegistrations.Count());
            }
        }

        /// <summary>
        /// Orders entries by Id, so the shared list stays sorted after a registration.
        /// </summary>
        class ProcessRegistrationComparer : IComparer<ProcessRegistration>
        {
            public int Compare(ProcessRegistration x, ProcessRegistration y)
            {
                return x.Id.CompareTo(y.Id);
            }

            public static readonly ProcessRegistrationComparer Instance = new ProcessRegistrationComparer();
        }

        /// <summary>
        /// Copy-on-write view over a read list, used while pruning dead entries. RemoveAt copies
        /// the items on first use, blanks removed slots with Null and lowers Count. The indexer and
        /// enumerator read the original items. GetImmutableArray returns the originals when nothing
        /// was removed, otherwise a new array without the blanks.
        /// </summary>
        class ProcessRegistrationContainer : IEnumerable<ProcessRegistration>
        {
            ImmutableArray<ProcessRegistration> originalItems;
            ProcessRegistration[]? items = null;
            int count;


            public ProcessRegistrationContainer(ImmutableArray<ProcessRegistration> initialItems)
            {
                this.originalItems = initialItems;
                items = null;
                count = originalItems.Length;
            }

            public void RemoveAt(int index)
            {
                if (items == null)
                    items = this.originalItems.ToArray();


                // Blanking the same index twice lowers Count only once.
                if (items[index] != ProcessRegistration.Null)
                {
                    items[index] = ProcessRegistration.Null;
                    count--;
                }
            }

            public int Count { get => count; }

            public ImmutableArray<ProcessRegistration> GetImmutableArray()
            {
                if (items == null || count == originalItems.Length)
                    return originalItems;
                return items.Where(item => item != ProcessRegistration.Null).ToImmutableArray();
            }

            public IEnumerator<ProcessRegistration> GetEnumerator()
            {
                foreach (var item in originalItems)
                {
                    if (item != ProcessRegistration.Null)
                        yield return item;
                }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            public ProcessRegistration this[int i] => originalItems[i];
        }
    }
    /// <summary>
    /// One record of the shared list, copied in and out of shared memory as raw bytes by the
    /// accessor's ReadArray and WriteArray. Equality and hashing use Id alone, so two records with
    /// the same Id but different flags compare equal.
    /// </summary>
    public readonly struct ProcessRegistration : IEquatable<ProcessRegistration>
    {
        public ProcessRegistration(long id, int type, int processId, ulong flags)
        {
            Id = id;
            Type = type;
            Pid = processId;
            Flags = flags;
        }

        public long Id { get; }

        public int Type { get; }
        public int Pid { get; }

        public ulong Flags { get; }


        public override bool Equals(object obj)
        {
            if (obj is ProcessRegistration that)
            {
                return Equals(that);
            }
            return false;
        }
        public bool Equals(ProcessRegistration other)
        {
            return Id == other.Id;
        }
        public override int GetHashCode()
        {
            return 2108858624 + Id.GetHashCode();
        }

        public static bool operator ==(ProcessRegistration left, ProcessRegistration right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ProcessRegistration left, ProcessRegistration right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Marker for an absent registration. It serves as the unregistered state and as the blank
        /// slot in ProcessRegistrationContainer.
        /// </summary>
        public static readonly ProcessRegistration Null = new ProcessRegistration(-1, -1, -1, 0);

        public override string ToString()
        {
            return $"Id:{Id}, Type:{Type}, PID:{Pid}, Flags:{Flags}";
        }
    }
}
