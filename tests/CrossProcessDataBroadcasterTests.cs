/*
 * Exercises CrossProcessDataBroadcaster with two or three registrations in this one process, each
 * test on its own registry name so channels don't collide. Every test waits until the expected
 * number of registrations carry the listening bit before it sends anything. Messages are gathered
 * into BlockingCollections and taken with a 30 second limit. The cases cover the message fields
 * and broadcastToSelf, logging of a throwing handler or registry, a listener that has no channel,
 * Dispose clearing the flag, and the container registration.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using OfficeSuite.DependencyInjection;
using OfficeSuite.Windows;
using QuareFen.Core.Contracts.Interfaces;
using Xunit;

namespace QuareFen.Windows.Threading.Tests
{
    public class CrossProcessDataBroadcasterTests
    {
        private readonly RecordingLogger logger = new RecordingLogger();

        /// <summary>
        /// Subscribes before any send and moves each message into a collection, so the test thread
        /// can block on it with a timeout.
        /// </summary>
        private static BlockingCollection<Message> Receive(ICrossProcessDataReceiver receiver)
        {
            var received = new BlockingCollection<Message>();
            receiver.MessageReceived += (sender, message) => received.Add(message);
            return received;
        }

        [Fact]
        public void SendReachesTheOthersAndTheSenderOnlyWhenAsked()
        {
            const string name = nameof(SendReachesTheOthersAndTheSenderOnlyWhenAsked);
            using var firstRegistry = new ProcessRegistry(name, 1);
            using var secondRegistry = new ProcessRegistry(name, 2);
            using var first = new CrossProcessDataBroadcaster(name, logger, firstRegistry);
            using var second = new CrossProcessDataBroadcaster(name, logger, secondRegistry);
            var firstReceived = Receive(first);
            var secondReceived = Receive(second);
            Wait.UntilListening(firstRegistry, 2);

            first.Send(42);
            var message = Wait.Take(secondReceived);
            Assert.Equal(42, message.Data);
            // Id is the sending registration's and ProcessType its type 1; ProcessId equals this
            // process's id because both registrations live here.
            Assert.Equal(firstRegistry.CurrentProcessRegistration.Id, message.Id);
            Assert.Equal(1, message.ProcessType);
            Assert.Equal(Process.GetCurrentProcess().Id, message.ProcessId);

            // The sender's own channel is first written by this send, so 42 never reached it.
            first.Send(43, broadcastToSelf: true);
            Assert.Equal(43, Wait.Take(firstReceived).Data);
            // The second receiver also gets the self-broadcast, once and in order after 42.
            Assert.Equal(43, Wait.Take(secondReceived).Data);
        }

        [Fact]
        public void ThrowingHandlerOrSendIsLoggedAndTheNextMessageArrives()
        {
            const string name = nameof(ThrowingHandlerOrSendIsLoggedAndTheNextMessageArrives);
            using var firstRegistry = new ProcessRegistry(name, 1);
            using var secondRegistry = new ProcessRegistry(name, 2);
            // Wraps the first registry so its GetProcesses throws once after FailNext is set.
            var failingRegistry = new FailingOnceRegistry(firstRegistry);
            using var first = new CrossProcessDataBroadcaster(name, logger, failingRegistry);
            using var second = new CrossProcessDataBroadcaster(name, logger, secondRegistry);
            var failure = new InvalidOperationException();
            var received = new BlockingCollection<Message>();
            second.MessageReceived += (sender, message) =>
            {
                if (message.Data == 1)
                {
                    throw failure;
                }
                received.Add(message);
            };
            Wait.UntilListening(firstRegistry, 2);

            // Send 0 meets the registry failure and send 1 makes the handler throw. Taking 2 as
            // the first item shows that 0 never reached the handler, since 0 would otherwise have
            // been added.
            failingRegistry.FailNext = true;
            first.Send(0);
            first.Send(1);
            first.Send(2);

            Assert.Equal(2, Wait.Take(received).Data);
            Assert.Contains(failure, logger.Errors);
            Assert.Contains(failingRegistry.Failure, logger.Errors);
        }

        [Fact]
        public void ListenerWithoutChannelIsGivenUpAndOthersStillReceive()
        {
            const string name = nameof(ListenerWithoutChannelIsGivenUpAndOthersStillReceive);
            using var firstRegistry = new ProcessRegistry(name, 1);
            using var secondRegistry = new ProcessRegistry(name, 2);
            using var deafRegistry = new ProcessRegistry(name, 3);
            // Sets the listening bit on a registration that has no broadcaster, so it claims to
            // listen but has no channel.
            deafRegistry.SetCurrentProcessFlags(1);
            using var first = new CrossProcessDataBroadcaster(name, logger, firstRegistry);
            using var second = new CrossProcessDataBroadcaster(name, logger, secondRegistry);
            var secondReceived = Receive(second);
            Wait.UntilListening(firstRegistry, 3);

            // Keeps sending until a warning is logged, sleeping 100 ms after each send to give
            // delivery time.
            Wait.Until(() =>
            {
                first.Send(1);
                Thread.Sleep(100);
                return !logger.Warnings.IsEmpty;
            });

            // Single expects exactly one warning even after several sends, and the trailing comma
            // stops Id 3 from matching an Id such as 30.
            Assert.Contains($"Id:{deafRegistry.CurrentProcessRegistration.Id},", logger.Warnings.Single());
            first.Send(99);
            // Takes repeatedly, because earlier sends of 1 may still be queued ahead of 99.
            Wait.Until(() => Wait.Take(secondReceived).Data == 99);
        }

        [Fact]
        public void DisposeClearsTheListeningFlag()
        {
            const string name = nameof(DisposeClearsTheListeningFlag);
            using var firstRegistry = new ProcessRegistry(name, 1);
            using var secondRegistry = new ProcessRegistry(name, 2);
            using var first = new CrossProcessDataBroadcaster(name, logger, firstRegistry);
            // Kept out of using so it can be disposed in the middle of the test.
            var second = new CrossProcessDataBroadcaster(name, logger, secondRegistry);
            Wait.UntilListening(firstRegistry, 2);

            second.Dispose();

            // The registration itself stays listed; the test expects only its flags to drop to 0.
            Wait.Until(() => firstRegistry.GetProcesses().Single(r => r.Id == secondRegistry.CurrentProcessRegistration.Id).Flags == 0);
        }

        [Fact]
        public void RegistrationResolvesOneBroadcasterBuiltFromTheContainer()
        {
            const string name = nameof(RegistrationResolvesOneBroadcasterBuiltFromTheContainer);
            using var firstRegistry = new ProcessRegistry(name, 1);
            using var secondRegistry = new ProcessRegistry(name, 2);
            var services = new ServiceCollection();
            services.AddSingleton<ILogger>(_ => logger);
            services.AddSingleton<IProcessRegistry>(_ => firstRegistry);
            services.RegisterCrossProcessDataBroadcasterDependencies();

            var sender = services.GetService<ICrossProcessDataBroadcaster>();
            // Both interfaces resolve to the same singleton instance.
            Assert.Same(sender, services.GetService<ICrossProcessDataReceiver>());
            using var broadcaster = Assert.IsType<CrossProcessDataBroadcaster>(sender);
            // Given the name the container-built broadcaster uses, so the two exchange messages.
            using var other = new CrossProcessDataBroadcaster("CrossProcessDataBroadcaster", logger, secondRegistry);
            var received = Receive(other);
            Wait.UntilListening(firstRegistry, 2);

            sender.Send(7);
            var message = Wait.Take(received);
            Assert.Equal(7, message.Data);
            Assert.Equal(firstRegistry.CurrentProcessRegistration.Id, message.Id);

            broadcaster.Dispose();
            // Dispose is expected to log an info naming the channel under the Windows session
            // namespace prefix Local\.
            Wait.Until(() => logger.Infos.Any(info => info.Contains(@"Local\CrossProcessDataBroadcaster exit")));
        }
    }
}
