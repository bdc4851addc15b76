/*
 * Checks ProcessRegistry with registrations in this one process. Ids are handed out from 1 in
 * order of registering, and each registration lists all of them with id, type and pid. A disposed
 * registration drops out of the list, capacity bounds the number of registrations, and flags set
 * by one are seen by the other.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace QuareFen.Windows.Threading.Tests
{
    public class ProcessRegistryTests
    {
        private static readonly int pid = Process.GetCurrentProcess().Id;

        [Fact]
        public void RegistrationsSeeEachOtherUntilOneIsDisposed()
        {
            using var first = new ProcessRegistry(nameof(RegistrationsSeeEachOtherUntilOneIsDisposed), 1);
            // Kept out of using so it can be disposed before the end.
            var second = new ProcessRegistry(nameof(RegistrationsSeeEachOtherUntilOneIsDisposed), 2);

            Assert.Equal(1, first.CurrentProcessRegistration.Id);
            Assert.Equal(2, second.CurrentProcessRegistration.Id);
            var expected = new[] { (1L, 1, pid), (2L, 2, pid) };
            Assert.Equal(expected, first.GetProcesses().Select(r => (r.Id, r.Type, r.Pid)));
            Assert.Equal(expected, second.GetProcesses().Select(r => (r.Id, r.Type, r.Pid)));

            second.Dispose();
            // Removal is awaited by polling rather than asserted at once.
            Wait.Until(() => first.GetProcesses().Select(r => r.Id).SequenceEqual(new[] { 1L }));
        }

        [Fact]
        public void RegistrationBeyondCapacityThrows()
        {
            // Capacity 1 holds this registration, so the next one on the same name throws
            // InvalidOperationException.
            using var first = new ProcessRegistry(nameof(RegistrationBeyondCapacityThrows), 1, capacity: 1);

            Assert.Throws<InvalidOperationException>(() => new ProcessRegistry(nameof(RegistrationBeyondCapacityThrows), 2, capacity: 1));
            // Uses its own name so the full registry above plays no part.
            Assert.Throws<ArgumentOutOfRangeException>(() => new ProcessRegistry(nameof(RegistrationBeyondCapacityThrows) + "Negative", 1, capacity: -1));
        }

        [Fact]
        public void FlagsAreSeenByTheOtherRegistration()
        {
            using var first = new ProcessRegistry(nameof(FlagsAreSeenByTheOtherRegistration), 1);
            using var second = new ProcessRegistry(nameof(FlagsAreSeenByTheOtherRegistration), 2);
            ulong FirstFlagsSeenBySecond() => second.GetProcesses().Single(r => r.Id == first.CurrentProcessRegistration.Id).Flags;

            // 6 sets bits 2 and 4; clearing 2 later leaves 4.
            first.SetCurrentProcessFlags(6);
            Wait.Until(() => FirstFlagsSeenBySecond() == 6);
            // The registration's own view is asserted directly, without waiting.
            Assert.Equal(6UL, first.CurrentProcessRegistration.Flags);

            first.ClearCurrentProcessFlags(2);
            Wait.Until(() => FirstFlagsSeenBySecond() == 4);
        }
    }
}
