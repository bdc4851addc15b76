// Stand-in for the SharedMemory NuGet package, which the registry served here does not hold: only
// the members that CrossProcessDataBroadcaster calls, written from those callers.
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;

namespace SharedMemory
{
    /// <summary>
    /// A ring of fixed-size nodes in a named memory-mapped file that several writers and one reader,
    /// in different processes, share. The header holds the node count, the node size and the read
    /// and write positions; a named mutex guards the positions, and two named counting semaphores
    /// count the free and the filled nodes.
    /// </summary>
    public sealed class CircularBuffer : IDisposable
    {
        private const int headerSize = 16;
        private const int nodeCountOffset = 0;
        private const int nodeBufferSizeOffset = 4;
        private const int readIndexOffset = 8;
        private const int writeIndexOffset = 12;

        private readonly MemoryMappedFile memory;
        private readonly MemoryMappedViewAccessor view;
        private readonly Mutex positionsLock;
        private readonly Semaphore freeNodes;
        private readonly Semaphore filledNodes;
        private readonly int nodeCount;
        private readonly int nodeBufferSize;

        /// <summary>
        /// Creates the named channel; IOException when that name exists already.
        /// </summary>
        public CircularBuffer(string name, int nodeCount, int nodeBufferSize)
        {
            if (nodeCount < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(nodeCount));
            }
            if (nodeBufferSize < 1 || (long)nodeCount * nodeBufferSize > int.MaxValue - headerSize)
            {
                throw new ArgumentOutOfRangeException(nameof(nodeBufferSize));
            }

            memory = MemoryMappedFile.CreateNew(name, headerSize + nodeCount * nodeBufferSize);
            try
            {
                view = memory.CreateViewAccessor();
                view.Write(nodeCountOffset, nodeCount);
                view.Write(nodeBufferSizeOffset, nodeBufferSize);
                this.nodeCount = nodeCount;
                this.nodeBufferSize = nodeBufferSize;
                positionsLock = new Mutex(false, name + ".lock");
                freeNodes = new Semaphore(nodeCount, nodeCount, name + ".free");
                filledNodes = new Semaphore(0, nodeCount, name + ".filled");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Opens an existing channel; FileNotFoundException when there is none.
        /// </summary>
        public CircularBuffer(string name)
        {
            memory = MemoryMappedFile.OpenExisting(name);
            try
            {
                view = memory.CreateViewAccessor();
                // The creator makes its wait handles after writing the header, so once they open
                // the header is there.
                positionsLock = Mutex.OpenExisting(name + ".lock");
                freeNodes = Semaphore.OpenExisting(name + ".free");
                filledNodes = Semaphore.OpenExisting(name + ".filled");
                nodeCount = view.ReadInt32(nodeCountOffset);
                nodeBufferSize = view.ReadInt32(nodeBufferSizeOffset);
            }
            catch (WaitHandleCannotBeOpenedException e)
            {
                // The creator has gone between mapping the file and opening its wait handles.
                Dispose();
                throw new FileNotFoundException(e.Message, name, e);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Copies data into the next free node, waiting up to timeout ms while all nodes are full.
        /// Returns the bytes written, or 0 on timeout.
        /// </summary>
        public int Write<T>(ref T data, int timeout) where T : struct
        {
            var size = Marshal.SizeOf<T>();
            if (size > nodeBufferSize)
            {
                throw new ArgumentOutOfRangeException(nameof(data));
            }
            if (!freeNodes.WaitOne(timeout))
            {
                return 0;
            }

            positionsLock.WaitOne();
            try
            {
                var writeIndex = view.ReadInt32(writeIndexOffset);
                view.Write(NodeOffset(writeIndex), ref data);
                view.Write(writeIndexOffset, (writeIndex + 1) % nodeCount);
            }
            finally
            {
                positionsLock.ReleaseMutex();
            }
            filledNodes.Release();
            return size;
        }

        /// <summary>
        /// Takes the oldest node, waiting up to timeout ms while none is there. Returns the bytes
        /// read, or 0 on timeout.
        /// </summary>
        public int Read<T>(out T data, int timeout) where T : struct
        {
            if (!filledNodes.WaitOne(timeout))
            {
                data = default;
                return 0;
            }

            positionsLock.WaitOne();
            try
            {
                var readIndex = view.ReadInt32(readIndexOffset);
                view.Read(NodeOffset(readIndex), out data);
                view.Write(readIndexOffset, (readIndex + 1) % nodeCount);
            }
            finally
            {
                positionsLock.ReleaseMutex();
            }
            freeNodes.Release();
            return Marshal.SizeOf<T>();
        }

        private long NodeOffset(int index) => headerSize + (long)index * nodeBufferSize;

        public void Dispose()
        {
            filledNodes?.Dispose();
            freeNodes?.Dispose();
            positionsLock?.Dispose();
            view?.Dispose();
            memory?.Dispose();
        }
    }
}
