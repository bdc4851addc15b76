/*
 * Defines the receive and send contracts, which the broadcaster interface combines. It also
 * defines Message, the fixed-layout value that is copied byte for byte into shared-memory buffers.
 */
using System.Runtime.InteropServices;

using QuareFen.Windows.Threading;

namespace QuareFen.Windows.Threading
{
    public interface ICrossProcessDataReceiver
    {
        event System.EventHandler<Message> MessageReceived;
    }

    public interface ICrossProcessDataSender
    {
        void Send(long data, bool broadcastToSelf = false);
    }

    public interface ICrossProcessDataBroadcaster : ICrossProcessDataReceiver, ICrossProcessDataSender
    {
    }

    /// <summary>
    /// The sequential layout of two longs and two ints gives 24 bytes, which matches the node size
    /// the broadcaster allocates per message.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public readonly struct Message // must not contain pointers, memory must be moved by using memcpy
    {
        public Message(long data, long id, int processType, int processId)
        {
            Data = data;
            Id = id;
            ProcessType = processType;
            ProcessId = processId;
        }

        public long Data { get; }
        public long Id { get; } // process unique identifier
        public int ProcessType { get; } // process type
        public int ProcessId { get; } // process id
    }
}
