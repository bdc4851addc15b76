/*
 * Parses each argument as a long and registers twice on the "Example" registry, with process types
 * 1 and 2. It builds a broadcaster for each registration: the first comes from the service
 * collection, and the second is built directly under the name "CrossProcessDataBroadcaster". After
 * both registrations carry the listening bit, every number is sent from the first with
 * broadcastToSelf, and a countdown waits for both receivers to see each one. Then two event
 * handlers on "ExampleEvent" are made, the first triggers, and a second countdown waits for both
 * Signaled events.
 */
using System;
using System.Linq;
using System.Threading;
using OfficeSuite.DependencyInjection;
using OfficeSuite.Windows;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Windows.Threading;

namespace Example
{
    /// <summary>
    /// Two registrations on one registry name, each standing for a process: under Mono named
    /// objects are shared within one process only, on Windows across the session.
    /// </summary>
    public static class Program
    {
        private sealed class ConsoleLogger : ILogger
        {
            public void LogInfo(string message) => Console.WriteLine("info: " + message);
            public void LogWarn(string message) => Console.WriteLine("warn: " + message);
            public void LogError(string message) => Console.WriteLine("error: " + message);
            public void LogError(string message, Exception exception) => Console.WriteLine("error: " + message + " " + exception);
        }

        /// <summary>
        /// Bit 0 of a registration's Flags, read here as the mark that its broadcaster is
        /// listening; the tests poll the same bit.
        /// </summary>
        private const ulong listeningFlag = 1UL;

        public static void Main(string[] args)
        {
            // A non-numeric argument makes long.Parse throw FormatException. With no arguments the
            // array is empty, so the first countdown starts at zero and its Wait returns at once.
            var numbers = args.Select(long.Parse).ToArray();
            ILogger logger = new ConsoleLogger();

            using var firstRegistry = new ProcessRegistry("Example", processType: 1);
            using var secondRegistry = new ProcessRegistry("Example", processType: 2);
            foreach (var registration in firstRegistry.GetProcesses())
            {
                Console.WriteLine("registered: " + registration);
            }

            var services = new ServiceCollection();
            services.AddSingleton<ILogger>(_ => logger);
            services.AddSingleton<IProcessRegistry>(_ => firstRegistry);
            services.RegisterCrossProcessDataBroadcasterDependencies();
            var firstBroadcaster = services.GetService<ICrossProcessDataBroadcaster>();
            // Built under the same name as the container-built broadcaster, so the two exchange
            // messages; the tests build their counterpart under this name too.
            using var secondBroadcaster = new CrossProcessDataBroadcaster("CrossProcessDataBroadcaster", logger, secondRegistry);

            // Two signals per number, because broadcastToSelf makes the first broadcaster receive
            // its own message besides the second: arguments "5 7" give a count of 4.
            using var received = new CountdownEvent(2 * numbers.Length);
            firstBroadcaster.MessageReceived += (sender, message) => PrintMessage("first", message, received);
            secondBroadcaster.MessageReceived += (sender, message) => PrintMessage("second", message, received);

            // Sending waits until both registrations show the listening bit; this loop polls every
            // 100 ms with no time limit.
            while (firstRegistry.GetProcesses().Count(registration => (registration.Flags & listeningFlag) != 0) < 2)
            {
                Thread.Sleep(100);
            }

            foreach (var number in numbers)
            {
                firstBroadcaster.Send(number, broadcastToSelf: true);
            }
            // The result of Wait is ignored, so after 30 seconds the program goes on even if some
            // messages never arrived.
            received.Wait(TimeSpan.FromSeconds(30));

            using var signaled = new CountdownEvent(2);
            using var firstHandler = new CrossProcessEventHandler("ExampleEvent", firstRegistry);
            using var secondHandler = new CrossProcessEventHandler("ExampleEvent", secondRegistry);
            firstHandler.Signaled += (sender, e) => PrintSignaled("first", signaled);
            secondHandler.Signaled += (sender, e) => PrintSignaled("second", signaled);
            firstHandler.Trigger();
            signaled.Wait(TimeSpan.FromSeconds(30));

            ((IDisposable)firstBroadcaster).Dispose();
        }

        /// <summary>
        /// Runs on whichever thread raises MessageReceived. Signal throws InvalidOperationException
        /// once the count is already zero, so each message must be counted exactly once.
        /// </summary>
        private static void PrintMessage(string receiver, Message message, CountdownEvent received)
        {
            Console.WriteLine($"{receiver} received Data:{message.Data}, Id:{message.Id}, ProcessType:{message.ProcessType}, ProcessId:{message.ProcessId}");
            received.Signal();
        }

        private static void PrintSignaled(string handler, CountdownEvent signaled)
        {
            Console.WriteLine($"{handler} Signaled");
            signaled.Signal();
        }
    }
}
