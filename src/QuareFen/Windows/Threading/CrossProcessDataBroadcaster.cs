/*
 * Sends long values to other processes through per-process shared-memory ring buffers and raises
 * an event for values arriving in this process's own buffer. The constructor starts one
 * long-running thread that opens this process's buffer, sets a flag bit on this process in the
 * registry, starts the queue loop that executes sends, and then blocks reading incoming messages
 * until cancellation. Send only queues work, and the queue loop runs queued actions one at a time,
 * so the client table has a single consumer. A second class turns signals of a named cross-process
 * event into a .NET event raised on thread-pool threads.
 */
using System.Threading;
using System.Threading.Tasks;
using SharedMemory;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using QuareFen.Core.Contracts;
using System.Threading.Tasks.Dataflow;
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.Windows.Threading
{
    public class CrossProcessDataBroadcaster : ICrossProcessDataBroadcaster, System.IDisposable
    {
        /// <summary>
        /// Per-target state: the opened channel into another process's buffer, plus a failure count
        /// that decides when to stop trying to open it.
        /// </summary>
        private class ClientInfo
        {
            int numberOfFailures { get; set; }
            System.DateTime lastFailureTime { get; set; }
            public CircularBuffer MessageChannel { get; set; }

            /// <summary>
            /// Counts a failure at most once per 500 ms, so rapid retries inside one window add
            /// only one. lastFailureTime starts at DateTime.MinValue, so the first call always
            /// counts. For example, calls at 0, 200 and 600 ms count twice. Returns whether this
            /// call counted.
            /// </summary>
            public bool TryIncrementFailureCount()
            {
                if (lastFailureTime.AddMilliseconds(500) < System.DateTime.UtcNow)
                {
                    numberOfFailures++;
                    lastFailureTime = System.DateTime.UtcNow;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Becomes true after four counted failures. From then on,
            /// InitializeMessageChannelIfNecessary makes no further open attempts for this target
            /// until its entry is removed.
            /// </summary>
            public bool IsFaultedMessageChannel => numberOfFailures > 3;
        }

        private const int writeTimeout = 100;
        private const ulong broadcasterFlagMask = 1UL;
        private readonly string name;
        private readonly ILogger logger;
        private readonly IProcessRegistry processRegistry;
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Keyed by the registered process Id. It is read and changed only inside actions run by
        /// StartEventSenderLoop, including the dispose cleanup.
        /// </summary>
        private readonly Dictionary<long, ClientInfo> clients = new Dictionary<long, ClientInfo>();
        /// <summary>
        /// Holds send and cleanup actions. StartEventSenderLoop is the single reader and takes them
        /// one at a time, which is what keeps them from overlapping.
        /// </summary>
        private readonly BufferBlock<System.Action> actionQueue = new BufferBlock<System.Action>(new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 1 });
        /// <summary>
        /// 0 while the object is live and 1 after Dispose; it is a long so Interlocked can read and
        /// swap it.
        /// </summary>
        private long disposedValue;
        private System.Threading.Tasks.Task receiveDataTask;
        private const int nodesCount = 100;

        public event System.EventHandler<Message> MessageReceived;

        public CrossProcessDataBroadcaster(ILogger logger, IProcessRegistry processRegistry) : this("ProcessBroadcaster", logger, processRegistry)
        {

        }

        public CrossProcessDataBroadcaster(string name, ILogger logger, IProcessRegistry processRegistry)
        {
            // The Local\ prefix puts the shared-memory names in the session namespace. Per-process
            // channels append the registry Id, so the default name with Id 42 gives
            // "Local\ProcessBroadcaster42".
            this.name = @"Local\" + name;
            this.logger = logger;
            this.processRegistry = processRegistry;
            // LongRunning gives the receiver a dedicated thread, because it blocks for the whole
            // lifetime of the object.
            receiveDataTask = System.Threading.Tasks.Task.Factory.StartNew(() =>
                     {
                         OpenChannelAndStartReceiveData(cts.Token);

                     }, cts.Token, System.Threading.Tasks.TaskCreationOptions.LongRunning, System.Threading.Tasks.TaskScheduler.Default);
        }

        /// <summary>
        /// Returns as soon as the send is queued, and delivery happens later on the sender loop. It
        /// throws ObjectDisposedException once Dispose has started.
        /// </summary>
        public void Send(long data, bool broadcastToSelf = false)
        {
            CheckDisposed();

            actionQueue.Post(() =>
            {
                SendInternal(data, broadcastToSelf);
            });
        }

        private void SendInternal(long data, bool broadcastToSelf)
        {
            var currentProcess = processRegistry.CurrentProcessRegistration;
            // Each message carries this process's Id, type and Pid, so receivers can tell which
            // process sent it.
            Message message = new(data, currentProcess.Id, currentProcess.Type, currentProcess.Pid);

            var processRegistrations = processRegistry.GetProcesses();
            foreach (ProcessRegistration processRegistration in processRegistrations)
            {
                var otherProcessId = processRegistration.Id;

                // Only processes whose own buffer opened have this bit set. For any other
                // registration, the cached channel is disposed and forgotten, so if that process
                // reappears its buffer is opened afresh.
                if (IsBroadcastEnabled(processRegistration))
                {
                    // Skips the entry that matches this process unless broadcastToSelf is set. In
                    // that case the message goes into this process's own buffer and raises
                    // MessageReceived here.
                    if (broadcastToSelf || currentProcess != processRegistration)
                    {
                        PrepareAndSendMessage(otherProcessId, processRegistration, message);
                    }
                }
                else
                {
                    DisposeAndRemoveClientInfo(otherProcessId);
                }
            }
        }

        private void PrepareAndSendMessage(long otherProcessId, ProcessRegistration processRegistration, Message message)
        {
            ClientInfo clientInfo = GetOrCreateClientInfo(otherProcessId);

            InitializeMessageChannelIfNecessary(clientInfo, otherProcessId, processRegistration);
            // The channel is null when the target's buffer could not be opened or the target is
            // faulted, and the message to that target is then dropped.
            if (clientInfo.MessageChannel != null)
            {
                SendMessage(message, clientInfo.MessageChannel);
            }
        }

        private void DisposeAndRemoveClientInfo(long otherProcessId)
        {
            if (clients.TryGetValue(otherProcessId, out ClientInfo clientInfo))
            {
                clientInfo.MessageChannel?.Dispose();
                clients.Remove(otherProcessId);
            }
        }

        private ClientInfo GetOrCreateClientInfo(long otherProcessId)
        {
            if (!clients.TryGetValue(otherProcessId, out ClientInfo clientInfo))
            {
                clientInfo = new ClientInfo();
                clients.Add(otherProcessId, clientInfo);
            }
            return clientInfo;
        }

        /// <summary>
        /// Opens the target's existing buffer by name only, without a size. Each failure is passed
        /// to HandleMessageChannelFailure, and once the target is faulted no open is attempted at
        /// all.
        /// </summary>
        private void InitializeMessageChannelIfNecessary(ClientInfo clientInfo, long otherProcessId, ProcessRegistration processRegistration)
        {
            if (!clientInfo.IsFaultedMessageChannel && clientInfo.MessageChannel == null)
            {
                try
                {
                    clientInfo.MessageChannel = new CircularBuffer(
                        GetChannelName(otherProcessId));
                }
                catch (System.IO.FileNotFoundException)
                {
                    // it means the other process does not exist or not ready,
                    // remember the problem/exception and proceed
                }

                if (clientInfo.MessageChannel == null)
                {
                    HandleMessageChannelFailure(clientInfo, processRegistration);
                }
            }
        }

        private void HandleMessageChannelFailure(ClientInfo clientInfo, ProcessRegistration processRegistration)
        {
            clientInfo.TryIncrementFailureCount();

            if (clientInfo.IsFaultedMessageChannel)
            {
                logger.LogWarn($"{nameof(CrossProcessDataBroadcaster)}({name}): Process ({processRegistration}) failed to respond after multiple attempts. Further attempts to open its message channel will not be initiated.");
                clientInfo.MessageChannel?.Dispose();
                clientInfo.MessageChannel = null;
            }
        }

        private void SendMessage(Message message, CircularBuffer channel)
        {
            try
            {
                // Waits up to 100 ms for free space. The returned count is discarded, so a full
                // target buffer loses this message with no retry.
                _ = channel.Write(ref message, writeTimeout);
            }
            catch (System.ArgumentOutOfRangeException)
            {
            }
        }

        private bool IsBroadcastEnabled(ProcessRegistration processRegistration) => (processRegistration.Flags & broadcasterFlagMask) != 0;

        /// <summary>
        /// Runs until the token is cancelled. The token passed to OutputAvailableAsync ends the
        /// wait by throwing OperationCanceledException, which is caught below.
        /// </summary>
        private async Task StartEventSenderLoop(CancellationToken cancellationToken)
        {
            try
            {
                while (await actionQueue.OutputAvailableAsync(cancellationToken))
                {
                    System.Action action = await actionQueue.ReceiveAsync();
                    try
                    {
                        // Null-conditional so that a null action in the queue is skipped instead of
                        // stopping the loop; an exception is logged so one failed send cannot end it.
                        action?.Invoke();
                    }
                    catch (System.Exception e)
                    {
                        logger.LogError("Error occurred while executing a queued action.", e);
                    }
                }
            }
            catch (System.OperationCanceledException)
            {
                // task is canceled 
            }
        }

        /// <summary>
        /// Each Read waits up to one second, so a cancellation is noticed within about a second. A
        /// result of zero or less means nothing arrived. Handlers run on this receiver thread.
        /// </summary>
        private void EnterEventReceiverLoop(CircularBuffer messageChannel, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var result = messageChannel.Read(out Message message, 1000);
                if (result > 0)
                {
                    try
                    {
                        MessageReceived?.Invoke(this, message);
                    }
                    catch (System.Exception e)
                    {
                        logger.LogError("Error occurred while executing an event handler.", e);
                    }
                }
            }
        }

        private void OpenChannelAndStartReceiveData(CancellationToken cancellationToken)
        {
            try
            {
                // Setting the name throws if the thread already has one, which is why the catch is
                // there.
                System.Threading.Thread.CurrentThread.Name = $"CrossProcessDataReceiver({name})";
            }
            catch (System.InvalidOperationException) // thread is already named
            {
            }

            using CircularBuffer localMessageChannel = OpenMessageChannelForThisProcess(cancellationToken);
            try
            {
                if (localMessageChannel != null)
                {
                    // This process is advertised to senders only after its buffer exists, so other
                    // processes target it only from then on.
                    processRegistry.SetCurrentProcessFlags(broadcasterFlagMask);
                }


                // The sender loop starts even when this process's own buffer failed to open, so
                // Send can still reach other processes.
                StartEventSenderLoop(cancellationToken).Forget(logger);

                if (localMessageChannel != null)
                {
                    EnterEventReceiverLoop(localMessageChannel, cancellationToken);
                }
                else
                {
                    logger.LogError($"Failed to open message channel with name:{name}");
                }

                logger.LogInfo($"CrossProcessDataReceiver:{name} exit.");
            }
            finally
            {
                // The flag is cleared on every exit path, including cancellation. Senders then
                // stop targeting this process and drop their channel to it.
                processRegistry.ClearCurrentProcessFlags(broadcasterFlagMask);
            }
        }

        private CircularBuffer OpenMessageChannelForThisProcess(CancellationToken cancellationToken)
        {
            var thisProcess = processRegistry.CurrentProcessRegistration;
            CircularBuffer messageChannel = null;

            // Makes up to 11 attempts, one second apart. A cancellation during the delay is
            // caught, and the loop condition then ends the retries.
            for (var i = 0;
                i <= 10 && !cancellationToken.IsCancellationRequested && messageChannel == null;
                i++)
            {
                messageChannel = CreateMessageChannelForThisProcess(thisProcess.Id);
                if (messageChannel is not null)
                {
                    return messageChannel;
                }

                try
                {
                    Task.Delay(1000, cancellationToken).GetAwaiter().GetResult();
                }
                catch (System.OperationCanceledException)
                {
                    // task is canceled 
                }
            }

            return null;
        }

        private string GetChannelName(long id) => name + id;

        private CircularBuffer CreateMessageChannelForThisProcess(long id)
        {
            var currentChannelName = GetChannelName(id);
            try
            {
                // Creates 100 nodes, each sized to Message (24 bytes under its sequential layout),
                // so one node holds exactly one message.
                return new CircularBuffer(currentChannelName, nodesCount, Marshal.SizeOf<Message>());
            }
            catch (System.IO.IOException)
            {
                logger.LogError($"Message channel with the same name exists. {currentChannelName}");
            }
            catch (System.ArgumentOutOfRangeException)
            {
                logger.LogError($"Unable to open message channel. Reduce nodeBufferCount {currentChannelName}");
            }
            return null;
        }

        private void CheckDisposed()
        {
            if (Interlocked.Read(ref disposedValue) == 1)
            {
                throw new System.ObjectDisposedException(GetType().Name);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Compare-and-swap lets only the first call proceed, even when calls come from several
            // threads at once.
            if (Interlocked.CompareExchange(ref disposedValue, 1, 0) == 0)
            {
                if (disposing)
                {
                    using (ManualResetEventSlim completedEvent = new(initialState: false))
                    {
                        // The cleanup is queued rather than run here so it cannot overlap a send
                        // that is using a channel. It must be queued before cancellation, because
                        // cancelling stops the loop and an action posted afterwards would never
                        // run.
                        actionQueue.Post(() =>
                        {
                            foreach (var item in clients.Values)
                            {
                                item.MessageChannel?.Dispose();
                                item.MessageChannel = null;
                            }
                            completedEvent.Set();
                        });

                        // Waits at most one second. On timeout it logs the problem and goes on to
                        // cancel anyway.
                        if (!completedEvent.Wait(millisecondsTimeout: 1000))
                        {
                            logger.LogError($"{nameof(CrossProcessDataBroadcaster)}: wait for message channels dispose. " +
                                $"Operation did not complete within the expected timeframe.");
                        }
                    }

                    // Cancelling ends the sender loop and, within about a second, the receiver
                    // loop. The receiver then disposes its own buffer and clears the registry
                    // flag.
                    cts.Cancel();
                    cts.Dispose();
                }
            }
        }

        public void Dispose() => Dispose(true);
    }

    public sealed class CrossProcessEventHandler : System.IDisposable
    {
        private RegisteredWaitHandle sharedEventHandleRegistration;
        private volatile SharedEventWaitHandle sharedEventWaitHandle;
        private volatile bool disposedValue;

        public event System.EventHandler<System.EventArgs> Signaled;

        public CrossProcessEventHandler(string eventName, IProcessRegistry processRegistry)
        {
            sharedEventWaitHandle = new SharedEventWaitHandle(eventName, processRegistry);
            RegisterSharedWaitHandleToThreadPool();
        }

        public void Trigger()
        {
            CheckDisposed();
            sharedEventWaitHandle?.Trigger(suppressSelfHandler: false);
        }

        private void RaiseSignaledEvent()
        {
            // Dispose may run after the callback's check; this thread-pool thread must not throw.
            if (disposedValue) return;
            Signaled?.Invoke(this, System.EventArgs.Empty);
        }

        private void RegisterSharedWaitHandleToThreadPool()
        {
            // An infinite timeout with executeOnlyOnce set to false keeps the registration active,
            // so the callback runs on a thread-pool thread for every signal until it is
            // unregistered.
            sharedEventHandleRegistration = ThreadPool.RegisterWaitForSingleObject(
                sharedEventWaitHandle.WaitHandle,
                WaitHandleSignaledCallback,
                state: null,
                System.Threading.Timeout.Infinite,
                executeOnlyOnce: false);
        }

        private void CheckDisposed()
        {
            if (disposedValue)
            {
                throw new System.ObjectDisposedException(GetType().Name);
            }
        }

        private void WaitHandleSignaledCallback(object state, bool timedOut)
        {
            if (disposedValue)
            {
                return;
            }
            RaiseSignaledEvent();
        }

        public void Dispose() => Dispose(disposing: true);

        private void Dispose(bool disposing)
        {
            // Repeated calls return early. The flag is set before unregistering, so callbacks
            // already in progress see it and return without raising Signaled.
            if (disposedValue) return;

            disposedValue = true;
            if (disposing && sharedEventWaitHandle is not null)
            {
                sharedEventHandleRegistration?.Unregister(sharedEventWaitHandle.WaitHandle);
                sharedEventWaitHandle?.Dispose();
            }
        }
    }
}
