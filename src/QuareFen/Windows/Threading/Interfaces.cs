/*
 * Contract for listing the processes in a shared registry and for setting or clearing 64-bit flags
 * on the current process's entry.
 */
using System;
using System.Collections.Generic;

namespace QuareFen.Windows.Threading
{
    public interface IProcessRegistry
    {
        ProcessRegistration CurrentProcessRegistration { get; }

        IEnumerable<ProcessRegistration> GetProcesses();
        void SetCurrentProcessFlags(ulong flags);
        void ClearCurrentProcessFlags(ulong flags);
    }
}
