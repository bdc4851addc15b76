/*
 * Helpers shared by the tests. A logger keeps infos, warnings and logged exceptions in concurrent
 * queues that the test thread can check. A registry wrapper can be made to fail once, and polling
 * and taking helpers give up after 30 seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Windows.Threading;
using Xunit;

namespace QuareFen.Windows.Threading.Tests
{
    internal sealed class RecordingLogger : ILogger
    {
        public ConcurrentQueue<string> Infos { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<string> Warnings { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<Exception> Errors { get; } = new ConcurrentQueue<Exception>();

        public void LogInfo(string message) => Infos.Enqueue(message);
        public void LogWarn(string message) => Warnings.Enqueue(message);
        /// <summary>
        /// Records nothing, so Errors holds only exceptions passed with a message.
        /// </summary>
        public void LogError(string message) { }
        public void LogError(string message, Exception exception) => Errors.Enqueue(exception);
    }

    /// <summary>
    /// Hands every call on to a real registry, but GetProcesses throws once after FailNext is set.
    /// </summary>
    internal sealed class FailingOnceRegistry : IProcessRegistry
    {
        private readonly IProcessRegistry registry;

        public FailingOnceRegistry(IProcessRegistry registry) => this.registry = registry;

        /// <summary>
        /// Volatile because the test thread sets it while GetProcesses may run on another thread.
        /// </summary>
        public volatile bool FailNext;
        public Exception Failure { get; } = new InvalidOperationException("registry failure");

        public ProcessRegistration CurrentProcessRegistration => registry.CurrentProcessRegistration;

        public IEnumerable<ProcessRegistration> GetProcesses()
        {
            if (FailNext)
            {
                // Reset before throwing, so exactly one call fails per setting.
                FailNext = false;
                throw Failure;
            }
            return registry.GetProcesses();
        }

        public void SetCurrentProcessFlags(ulong flags) => registry.SetCurrentProcessFlags(flags);
        public void ClearCurrentProcessFlags(ulong flags) => registry.ClearCurrentProcessFlags(flags);
    }

    internal static class Wait
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        public static void Until(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            bool isMet;
            // isMet keeps the last result, so a condition met on the final check still passes; at
            // 50 ms per miss, about 600 checks fit in 30 seconds.
            while (!(isMet = condition()) && stopwatch.Elapsed < Timeout)
            {
                Thread.Sleep(50);
            }
            Assert.True(isMet, "condition not met in time");
        }

        /// <summary>
        /// Requires exactly count registrations with bit 1 set, not at least that many.
        /// </summary>
        public static void UntilListening(IProcessRegistry registry, int count) =>
            Until(() => registry.GetProcesses().Count(registration => (registration.Flags & 1UL) != 0) == count);

        public static T Take<T>(BlockingCollection<T> collection)
        {
            // TryTake returns false if nothing arrives within the timeout, and the assertion then
            // fails.
            Assert.True(collection.TryTake(out var item, Timeout), "nothing arrived in time");
            return item;
        }
    }
}
