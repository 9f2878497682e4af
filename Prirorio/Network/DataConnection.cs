/*
 * Reads framed stream data from one connected socket on a dedicated thread. Each frame is a fixed
 * StreamHeader, an optional extra header laid out by stream type, and a payload. All three are
 * read in turn into one shared buffer, so each part must be consumed before the next read
 * overwrites it. The payload is copied into memory-manager blocks and raised through FrameReceived
 * on the receive thread. When the peer closes, a size is out of range or a read fails, the socket
 * is closed and Disconnected is raised.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Prirorio.Model;
using Prirorio.Network.DataContracts;
using Prirorio.Network.ResponseParsers;
using NLog;
using System.Collections.Generic;

namespace Prirorio.Network
{
    class DataConnection : IConnection
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly Socket _socket;

        /// <summary>
        /// Scratch buffer shared by every read; it starts at 4 MiB and only grows.
        /// </summary>
        private byte[] _readBuffer = new byte[4 * 1024 * 1024];

        /// <summary>
        /// Counts Start calls; only the call that raises it to 1 starts the receive thread, so
        /// later calls do nothing.
        /// </summary>
        private int _started;

        private Stopwatch _dataFrameSw = new Stopwatch();

        private readonly MemoryManager _memoryManager;

        private readonly INetSerializationContext _serializationContext;

        /// <summary>
        /// Maps response and notification commands to parsers; status responses and status
        /// notifications use the same parser type.
        /// </summary>
        private readonly Dictionary<NetCommand, IResponseParser> _responseParsers =
            new Dictionary<NetCommand, IResponseParser> {
                { NetCommand.ResponseMedialist, new MediaListResponseParser() },
                { NetCommand.ResponseMediaExtInfo, new MediaExtInfoParser() },

                { NetCommand.ResponseConfig, new ConfigurationResponseParser() },

                { NetCommand.ResponseDeviceParametersList, new DeviceParametersListResponseParser() },
                { NetCommand.ResponseDeviceParameters, new DeviceParametersResponseParser() },
                { NetCommand.NotificationUpdateParameters, new DeviceParametersUpdateNotificationParser() },

                { NetCommand.ResponseStatus, new ClusterStatusParser() },
                { NetCommand.NotificationStatus, new ClusterStatusParser() }
            };

        public MachineId MachineId { get; }

        /// <summary>
        /// While true the receive thread sleeps in 100 ms steps and reads nothing, so incoming data
        /// waits in the socket.
        /// </summary>
        public bool SuspendReceive { get; set; }

        public IPEndPoint EndPoint { get; }

        private Thread _receiveDataThread;
        private bool _isClosed;
        

        public event EventHandler Disconnected;
        public event EventHandler<AsyncMessage<object>> AsyncMessage;
        public event EventHandler<DataFrameReceivedEventArgs> FrameReceived;

        public DataConnection(Socket socket, MachineId machineId, MemoryManager memoryManager, INetSerializationContext serializationContext)
        {
            _socket = socket;
            _memoryManager = memoryManager;
            _serializationContext = serializationContext;
            EndPoint = (IPEndPoint)_socket.RemoteEndPoint;
            MachineId = machineId;
        }

        /// <summary>
        /// Grows to 1.5 times the request without copying the old contents: with the 4 MiB buffer,
        /// a 6 MiB request makes a 9 MiB buffer.
        /// </summary>
        private static void EnsureBufferSize(ref byte[] buffer, int size)
        {
            if (buffer.Length < size)
                buffer = new byte[(int)(size * 1.5)];
        }
        
        /// <summary>
        /// Fills the buffer from offset 0 with exactly bytesToRead bytes, looping because Receive
        /// can return fewer. It returns false if the peer closes mid-read; a count of 0 returns
        /// true without touching the socket.
        /// </summary>
        private bool Read(int bytesToRead)
        {
            var totalRead = 0;
            EnsureBufferSize(ref _readBuffer, bytesToRead);
            while (bytesToRead > 0)
            {
                var length = _socket.Receive(_readBuffer, totalRead, bytesToRead, SocketFlags.None);
                if (length == 0)
                {
                    // connection has been closed
                    return false;
                }

                bytesToRead -= length;
                totalRead += length;
            }

            return true;
        }

        private unsafe T Deserialize<T>(int offset) where T : struct
        {
            fixed (byte* pBuf = _readBuffer)
            {
                return Marshal.PtrToStructure<T>((IntPtr)(pBuf + offset));
            }
        }

        public void Start()
        {
            if (Interlocked.Increment(ref _started) != 1)
                return;

            _receiveDataThread = new Thread(ReceiveData);
            _receiveDataThread.Start();
        }

        private unsafe void ReceiveData()
        {
            var ok = true;
            var disposed = false;
            while (ok)
            {
                object dataHeader = null;
                try
                {
                    if (SuspendReceive)
                    {
                        Thread.Sleep(100);
                        continue;
                    }

                    if (!Read(sizeof(StreamHeader)))
                    {
                        ok = false;
                        break;
                    }

                    // Copied into a struct here, so the reads that follow may overwrite these
                    // bytes.
                    var header = Deserialize<StreamHeader>(0);
                    // Sizes outside 0 to 20 MiB end the loop without logging, which closes the
                    // connection and raises Disconnected.
                    if (header.DataSize > 20 * 1024 * 1024 || header.DataSize < 0)
                        break;

                    if (header.ExtraHeaderSize > 20 * 1024 * 1024)
                        break;

                    StreamDeviceHeader deviceHeader;
                    if (header.ExtraHeaderSize <= 0)
                    {
                        deviceHeader.DeviceId = 0;
                        deviceHeader.StreamId = 0;
                        deviceHeader.DeviceType = 0;
                    }
                    else
                    {
                        // The extra header lands at offset 0, over the stream header bytes that
                        // were already deserialized.
                        if (!Read(header.ExtraHeaderSize))
                        {
                            ok = false;
                            break;
                        }

                        ParseExtraHeader(header, out deviceHeader, out dataHeader);
                    }

                    // The payload also starts at offset 0, so anything still needed from the extra
                    // header must already have been copied out by ParseExtraHeader.
                    if (!Read(header.DataSize))
                    {
                        ok = false;
                        break;
                    }

                    ProcessDataFrame(header, deviceHeader, dataHeader);
                }
                catch (ObjectDisposedException)
                {
                    disposed = true;
                    break;
                }
                catch (Exception ex)
                {
                    // A close from this side is not a failure; anything else is logged.
                    if (!_isClosed)
                        Logger.Error(ex, $"Data link to machine {MachineId.Id} dropped");
                    break;
                }
            }

            // An ObjectDisposedException skips CloseInt; either way, Disconnected is raised once
            // when the loop ends.
            if (!disposed)
                CloseInt();

            OnDisconnected();
        }

        /// <summary>
        /// Defaults are set first, so other stream types, and video extra headers too short for
        /// both fixed headers, give a zeroed device header and a null dataHeader.
        /// </summary>
        private void ParseExtraHeader(StreamHeader header, out StreamDeviceHeader deviceHeader, out object dataHeader)
        {
            deviceHeader.DeviceId = 0;
            deviceHeader.StreamId = 0;
            deviceHeader.DeviceType = 0;
            dataHeader = null;

            if (header.StreamType == StreamType.Video)
            {
                if (header.ExtraHeaderSize < Marshal.SizeOf(typeof(StreamDeviceHeader)) + Marshal.SizeOf(typeof(VideoStreamFrameHeader)))
                    return;

                // The device header sits at the start; the bytes after it, including the video
                // frame header, are copied into a new array.
                deviceHeader = Deserialize<StreamDeviceHeader>(0);
                var deviceHeaderSize = Marshal.SizeOf(typeof(StreamDeviceHeader));
                var headerBytes = new byte[header.ExtraHeaderSize - deviceHeaderSize];
                Buffer.BlockCopy(_readBuffer, deviceHeaderSize, headerBytes, 0, headerBytes.Length);
                dataHeader = headerBytes;
            }

            if (header.StreamType == StreamType.Telemetery)
            {
                // For telemetry the device header stays zeroed.
                dataHeader = Deserialize<TelemetryStreamHeader>(0);
            }
        }

        /// <summary>
        /// Each block is filled from offset 0 up to its FreeSize, and its Size is set to the bytes
        /// copied. The list is sized to DataSize / BlockSize rounded up, so 10000 bytes with
        /// 4096-byte blocks gives 3. A DataSize of 0 yields an empty array.
        /// </summary>
        private void ProcessDataFrame(StreamHeader header, StreamDeviceHeader deviceHeader, object dataHeader)
        {
            var remainingSize = header.DataSize;

            var blocks = new List<MemBlock>(
                (int)Math.Ceiling((float)header.DataSize / _memoryManager.BlockSize));

            var offset = 0;
            while (remainingSize > 0)
            {
                var memBlock = _memoryManager.Pop();
                var copySize = Math.Min(memBlock.FreeSize, remainingSize);
                Buffer.BlockCopy(_readBuffer, offset, memBlock.Bytes, 0, copySize);
                offset += copySize;
                remainingSize -= copySize;
                memBlock.Size = copySize;
                blocks.Add(memBlock);
            }

            if (header.StreamType == StreamType.Video)
            {
                _dataFrameSw.Restart();
            }

            FrameReceived?.Invoke(
                this,
                new DataFrameReceivedEventArgs(
                    header.StreamType,
                    deviceHeader,
                    dataHeader,
                    blocks.ToArray(),
                    header.DataSize));
        }

        /// <summary>
        /// Closing the socket makes a blocked Receive on the receive thread fail, which ends the
        /// loop; the flag keeps that failure from being logged.
        /// </summary>
        private void CloseInt()
        {
            if (_isClosed)
                return;
            
            _isClosed = true;
            _socket.Close();
        }

        /// <summary>
        /// With join, waits up to 10 s for the receive thread, including its Disconnected handlers.
        /// </summary>
        public void Close(bool join)
        {
            CloseInt();

            if (join)
            {
                _receiveDataThread.Join(TimeSpan.FromSeconds(10));
            }
        }

        protected virtual void OnDisconnected()
        {
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Wraps the payload in an AsyncMessage with no error.
        /// </summary>
        protected virtual void OnAsyncNotification(object e)
        {
            AsyncMessage?.Invoke(this, new AsyncMessage<object>(e));
        }
    }
}
