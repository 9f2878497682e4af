/*
 * Carries commands from this program to the cluster manager over one TCP socket and turns what
 * comes back into results and events. SendCommand serializes a packet to JSON, writes it as a
 * control frame and waits for the reply. The receive thread hands that reply over through a
 * pending slot guarded by _sync. That thread reads frames in a loop, sending notifications to the
 * events and replies to the waiting command. When the link ends it closes both sockets, fails the
 * waiting command and raises Disconnected. Start must run before any reply can arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Prirorio.Model;
using Prirorio.Network.DataContracts;
using Prirorio.Network.DataContracts.Packets;
using Prirorio.Network.ResponseParsers;
using Prirorio.Services;
using NLog;

namespace Prirorio.Network
{
    /// <summary>
    /// Control link to the manager (see NetCommand for the frames). Commands go one at a time and
    /// each waits for its one reply; notifications are raised as events on the receive thread.
    /// </summary>
    class ManagerConnection : IConnection
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Maps each incoming message kind to the parser for its body. Parse rejects any kind not
        /// listed here, so a new reply or notification needs an entry.
        /// </summary>
        private static readonly Dictionary<NetCommand, IResponseParser> ResponseParsers =
            new Dictionary<NetCommand, IResponseParser>
            {
                { NetCommand.ResponseConfig, new ConfigurationResponseParser() },
                { NetCommand.ResponseStatus, new ClusterStatusParser() },
                { NetCommand.ResponseGeneralStoragePath, new JsonResponseParser<NetPacketResponseGeneralStoragePath>() },
                { NetCommand.ResponseStringList, new JsonResponseParser<string[]>() },
                { NetCommand.ResponseDeviceParameters, new DeviceParametersResponseParser() },
                { NetCommand.ResponseDeviceParametersList, new DeviceParametersListResponseParser() },
                { NetCommand.ResponseDeviceInfo, new GetDeviceInfoResponseParser() },
                { NetCommand.ResponseMedialist, new MediaListResponseParser() },
                { NetCommand.ResponseMediaExtInfo, new MediaExtInfoParser() },
                { NetCommand.ResponseSystemConfig, new SystemConfigurationResponseParser() },
                { NetCommand.ResponseLogs, new JsonResponseParser<MachineLog[]>() },
                { NetCommand.NotificationStatus, new ClusterStatusParser() },
                { NetCommand.NotificationMetrics, new JsonResponseParser<MachineMetrics>() },
                { NetCommand.NotificationOperationProgress, new JsonResponseParser<NetPacketOperationProgress>() },
                { NetCommand.NotificationUpdateParameters, new DeviceParametersUpdateNotificationParser() },
                { NetCommand.NotificationError, new JsonResponseParser<ClusterError>() }
            };

        private readonly Socket _socket;
        private readonly NetworkStream _stream;
        private readonly UdpClient _recoveryConnection;
        private readonly INetSerializationContext _serializationContext;
        /// <summary>
        /// Admits one command at a time, so the single pending slot always belongs to the command
        /// in flight.
        /// </summary>
        private readonly SemaphoreSlim _commandLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards _pendingReply and _pendingCommand, which both the sending task and the receive
        /// thread touch.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Null when no reply is expected, so a reply arriving then is logged and dropped.
        /// </summary>
        private TaskCompletionSource<CommandResponse> _pendingReply;
        private object _pendingCommand;
        private Thread _receiveThread;
        /// <summary>
        /// Counts Start calls so that only the first one creates the receive thread.
        /// </summary>
        private int _started;

        public MachineId MachineId => MachineId.Zero;

        public IPEndPoint EndPoint { get; }

        /// <summary>
        /// Only data links pause; replies and notifications keep coming on this link.
        /// </summary>
        public bool SuspendReceive { get; set; }

        /// <summary>
        /// Milliseconds passed to Task.Delay for commands whose attribute marks them long-running.
        /// </summary>
        public int LongOperationTimeout { get; set; }

        /// <summary>
        /// Milliseconds for all other commands. Task.Delay treats -1 as infinite, so -1 would wait
        /// without end.
        /// </summary>
        public int OperationTimeout { get; set; }

        /// <summary>
        /// Copied to the socket's SendTimeout in Start, so it only takes effect when set before
        /// Start.
        /// </summary>
        public int WriteSocketTimeout { get; set; }

        public event EventHandler Disconnected;
        public event EventHandler<AsyncMessage<ClusterStatus>> StatusUpdated;
        public event EventHandler<AsyncMessage<object>> AsyncMessage;
        public event EventHandler<MachineMetrics> MetricsUpdated;

        public ManagerConnection(Socket socket, UdpClient recoveryConnection, INetSerializationContext serializationContext)
        {
            _socket = socket;
            // The stream does not own the socket, so the link is shut through _socket.Close in
            // Close.
            _stream = new NetworkStream(socket, false);
            _recoveryConnection = recoveryConnection;
            _serializationContext = serializationContext;
            EndPoint = (IPEndPoint)socket.RemoteEndPoint;
        }

        public void Start()
        {
            // A second or later call returns at once, even after the link has closed.
            if (Interlocked.Increment(ref _started) != 1)
                return;
            _socket.SendTimeout = WriteSocketTimeout;
            _receiveThread = new Thread(ReceiveData) { Name = "ManagerConnectionThread", IsBackground = true };
            _receiveThread.Start();
        }

        public Task SendIdentity()
        {
            return SendCommand(new NetPacketIdentity { Client = "Recorder Control", Version = GetType().Assembly.GetName().Version.ToString() });
        }

        public async Task<CommandResponse> SendCommand(object packet)
        {
            // The packet's type must carry NetCommandAttribute. The command number, whether a
            // reply comes and which timeout applies are all read from it.
            var command = (NetCommandAttribute)Attribute.GetCustomAttribute(packet.GetType(), typeof(NetCommandAttribute));
            // Serialized before taking the lock, so a serialization error never holds up other
            // commands.
            var body = SerializationUtils.ToJson(packet, _serializationContext);
            await _commandLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Continuations run asynchronously, so completing the reply on the receive thread
                // does not run the caller's code on that thread.
                var reply = new TaskCompletionSource<CommandResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The slot is filled before the frame is written, so even a very quick reply finds
                // its waiter.
                lock (_sync)
                {
                    _pendingReply = command.HasReply ? reply : null;
                    _pendingCommand = packet;
                }

                ControlFrame.Write(_stream, command.Command, 0, body);
                // Commands without a reply return an empty response as soon as the frame is
                // written.
                if (!command.HasReply)
                    return new CommandResponse(new object[0]);

                var timeout = command.LongOperation ? LongOperationTimeout : OperationTimeout;
                using (var delay = new CancellationTokenSource())
                {
                    if (await Task.WhenAny(reply.Task, Task.Delay(timeout, delay.Token)).ConfigureAwait(false) != reply.Task)
                    {
                        // Replies carry no request id, so a late one would answer the next command:
                        // the link is closed and dialled anew.
                        Close(false);
                        throw new TimeoutException($"No reply to {command.Command} within {timeout} ms");
                    }
                    // Cancelling the delay once the reply wins releases its timer.
                    delay.Cancel();
                }
                return await reply.Task.ConfigureAwait(false);
            }
            finally
            {
                // Cleared even after a timeout or a failed write, so a stray later reply finds no
                // waiter and is dropped.
                lock (_sync)
                    _pendingReply = null;
                _commandLock.Release();
            }
        }

        /// <summary>
        /// Sends one datagram holding the command as int32; no reply is awaited.
        /// </summary>
        public static Task SendRecoveryCommand(UdpClient client, RecoverControlType type)
        {
            var datagram = BitConverter.GetBytes((int)type);
            return client.SendAsync(datagram, datagram.Length);
        }

        private void ReceiveData()
        {
            try
            {
                // Runs until the manager closes the link, when Read returns null, or until a read
                // throws.
                while (true)
                {
                    var body = ControlFrame.Read(_stream, out var command, out var status);
                    if (body == null)
                        break;
                    // Kinds from NotificationStatus upward are unsolicited, and all lower values
                    // are treated as replies, so the order of the enum carries meaning.
                    if (command >= NetCommand.NotificationStatus)
                        RaiseNotification(command, body);
                    else
                        CompleteReply(command, status, body);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
            {
                Logger.Trace(ex, "Manager link closed");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Manager link dropped");
            }

            // Every exit from the loop reaches here. The sockets are closed first, then a waiting
            // command fails with IOException instead of timing out, and only then is Disconnected
            // raised.
            Close(false);
            lock (_sync)
                _pendingReply?.TrySetException(new IOException("The link to the manager was closed"));
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseNotification(NetCommand command, byte[] body)
        {
            object message;
            try
            {
                // The current command is passed as null because a notification answers no request.
                message = Parse(command, body, null);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to read notification {command}");
                // A bad notification is logged and dropped; the link stays open.
                return;
            }

            // Status and metrics get their own events; every other notification goes out untyped
            // through AsyncMessage.
            if (message is ClusterStatus status)
                StatusUpdated?.Invoke(this, new AsyncMessage<ClusterStatus>(status));
            else if (message is MachineMetrics metrics)
                MetricsUpdated?.Invoke(this, metrics);
            else
                AsyncMessage?.Invoke(this, new AsyncMessage<object>(message));
        }

        private void CompleteReply(NetCommand command, int status, byte[] body)
        {
            TaskCompletionSource<CommandResponse> reply;
            object currentCommand;
            lock (_sync)
            {
                // Taken and cleared under the lock, so a reply can complete a waiter only once.
                reply = _pendingReply;
                currentCommand = _pendingCommand;
                _pendingReply = null;
            }

            if (reply == null)
            {
                Logger.Warn($"Reply {command} came with no request waiting");
                return;
            }

            // A non-zero status means the body is a ClusterError in JSON. An Ack yields an empty
            // response without parsing its body.
            try
            {
                if (status != 0)
                    reply.SetException(new ClusterErrorException(SerializationUtils.FromJson<ClusterError>(body, _serializationContext)));
                else
                    reply.SetResult(new CommandResponse(command == NetCommand.Ack ? new object[0] : new[] { Parse(command, body, currentCommand) }));
            }
            catch (Exception ex)
            {
                // A parse failure fails the waiting command rather than the receive thread, which
                // keeps reading.
                reply.TrySetException(ex);
            }
        }

        private object Parse(NetCommand command, byte[] body, object currentCommand)
        {
            if (!ResponseParsers.TryGetValue(command, out var parser))
                throw new InvalidDataException($"Unknown message {command} from the manager");
            return parser.Parse(body, (uint)body.Length, currentCommand, _serializationContext);
        }

        /// <summary>
        /// Called on timeout and from the receive thread as well. When join is true it waits up to
        /// 10 seconds, but never on the receive thread itself, which would be waiting on itself.
        /// </summary>
        public void Close(bool join)
        {
            // Closing the socket ends the receive thread's blocking read, which stops the loop.
            _socket.Close();
            _recoveryConnection.Close();
            if (join && _receiveThread != null && _receiveThread != Thread.CurrentThread)
                _receiveThread.Join(TimeSpan.FromSeconds(10));
        }
    }
}
