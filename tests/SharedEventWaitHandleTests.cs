/*
 * Checks that a trigger from one registration sets the wait handle of every registration under the
 * same name, and that suppressSelfHandler leaves the caller's own handle unset. It also checks
 * that an empty name is rejected with ArgumentNullException, and that one CrossProcessEventHandler
 * trigger raises Signaled on both handlers.
 */
using System;
using System.Threading;
using Xunit;

namespace QuareFen.Windows.Threading.Tests
{
    public class SharedEventWaitHandleTests
    {
        [Fact]
        public void TriggerSetsEveryRegistrationsEvent()
        {
            using var firstRegistry = new ProcessRegistry(nameof(TriggerSetsEveryRegistrationsEvent), 1);
            using var secondRegistry = new ProcessRegistry(nameof(TriggerSetsEveryRegistrationsEvent), 2);
            using var first = new SharedEventWaitHandle(nameof(TriggerSetsEveryRegistrationsEvent), firstRegistry);
            using var second = new SharedEventWaitHandle(nameof(TriggerSetsEveryRegistrationsEvent), secondRegistry);

            first.Trigger();
            Assert.True(second.WaitHandle.WaitOne(Wait.Timeout));
            Assert.True(first.WaitHandle.WaitOne(Wait.Timeout));

            first.Trigger(suppressSelfHandler: true);
            Assert.True(second.WaitHandle.WaitOne(Wait.Timeout));
            // A 200 ms wait is enough to show that the sender's handle stayed unset.
            Assert.False(first.WaitHandle.WaitOne(200));

            // An empty name is expected to give ArgumentNullException, not ArgumentException.
            Assert.Throws<ArgumentNullException>(() => new SharedEventWaitHandle("", firstRegistry));
        }

        [Fact]
        public void CrossProcessEventHandlerTriggerRaisesSignaledOnBoth()
        {
            using var firstRegistry = new ProcessRegistry(nameof(CrossProcessEventHandlerTriggerRaisesSignaledOnBoth), 1);
            using var secondRegistry = new ProcessRegistry(nameof(CrossProcessEventHandlerTriggerRaisesSignaledOnBoth), 2);
            using var first = new CrossProcessEventHandler(nameof(CrossProcessEventHandlerTriggerRaisesSignaledOnBoth), firstRegistry);
            using var second = new CrossProcessEventHandler(nameof(CrossProcessEventHandlerTriggerRaisesSignaledOnBoth), secondRegistry);
            using var firstSignaled = new ManualResetEventSlim();
            using var secondSignaled = new ManualResetEventSlim();
            first.Signaled += (sender, e) => firstSignaled.Set();
            second.Signaled += (sender, e) => secondSignaled.Set();

            // One trigger from the first is expected to raise Signaled on both handlers.
            first.Trigger();

            Assert.True(firstSignaled.Wait(Wait.Timeout));
            Assert.True(secondSignaled.Wait(Wait.Timeout));
        }
    }
}
