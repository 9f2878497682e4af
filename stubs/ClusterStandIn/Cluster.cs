// Stand-in for the recording cluster: the manager. It answers discovery (UDP 5556), serves the
// control link (TCP 5555) from the cluster's state, pushes notifications when that state changes
// and takes recovery datagrams (UDP 5557, 5559).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Prirorio.Model;
using Prirorio.Network;
using Prirorio.Network.Communicator;
using Prirorio.Network.DataContracts;
using Prirorio.Network.DataContracts.Packets;
using Prirorio.Network.DataContracts.Responses;

namespace Prirorio.ClusterStandIn
{
    public partial class Cluster : IDisposable
    {
        public const int ControlPort = 5555, DiscoveryPort = 5556, CamerasPerMachine = 2;
        private static readonly int[] RecoveryPorts = { 5557, 5559 };

        /// <summary>
        /// A camera of one of the machines, with its parameter values (wire form: long or double).
        /// </summary>
        private class Device
        {
            public DeviceId Id;
            public Recorder Machine;
            public int LocalId;
            public string Name;
            public CaptureDevicePosition Position;
            public Dictionary<int, object> Values = DefaultValues(), Pending = new Dictionary<int, object>();
            public ulong FramePeriod => (ulong)(1e6 / Convert.ToDouble(Values[FrameRateId]));
        }

        private readonly object _sync = new object();
        private readonly INetSerializationContext _context = new DefaultSerializationContext(null);
        private readonly string _name;
        private readonly byte[] _jpeg = Jpeg.Gradient();
        private readonly List<Recorder> _machines = new List<Recorder>();
        private readonly List<Device> _devices = new List<Device>();
        private readonly List<Stream> _clients = new List<Stream>();
        private readonly Dictionary<int, StringBuilder> _logs = new Dictionary<int, StringBuilder>();
        private readonly List<IDisposable> _sockets = new List<IDisposable>();
        private GeneralState _state = GeneralState.Ready;
        private bool _powered, _capturing;
        private int _operation;

        /// <summary>
        /// Raised when the cluster is told to quit (Quit command or QuitSoftware datagram to the
        /// manager).
        /// </summary>
        public event EventHandler Quit;

        public Cluster(string name, int machines)
        {
            _name = name;
            _generalPath = Path.GetTempPath();
            _config = new NetEntityConfiguration { Definition = SystemDefinition, Values = { [LogLevelsId] = 0x300L } };
            for (var m = 1; m <= machines; m++)
            {
                var machine = new Recorder(m, _jpeg, Telemetry, Recover);
                _machines.Add(machine);
                var hardware = new NetEntityConfiguration { Definition = HardwareDefinition, Values = { [CameraCountId] = (long)CamerasPerMachine } };
                _config.Children = _config.Children.Concat(new[]
                {
                    new NetEntityConfiguration { Definition = MachineDefinition, MachineId = machine.Id, Values = { [CapacityId] = 64L }, Children = new[] { hardware } }
                }).ToArray();
                for (var l = 0; l < CamerasPerMachine; l++)
                {
                    var id = _devices.Count + 1;
                    _devices.Add(new Device
                    {
                        Id = new DeviceId(id, typeof(Camera)), Machine = machine, LocalId = l, Name = "Camera " + id,
                        Position = new CaptureDevicePosition(new Vector3D(8 + 16 * l, 8 * m, 0), new Vector3D(0, 1, 0), 0)
                    });
                    hardware.Children = hardware.Children.Concat(new[]
                    {
                        new NetEntityConfiguration { Definition = DeviceDefinition, Values = { [SensorId] = (long)id } }
                    }).ToArray();
                }
            }
        }

        public void Start()
        {
            var control = new TcpListener(IPAddress.Any, ControlPort);
            control.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            control.Start();
            var discovery = new UdpClient(new IPEndPoint(IPAddress.Any, DiscoveryPort)) { EnableBroadcast = true };
            _sockets.Add(control.Server);
            _sockets.Add(discovery);
            foreach (var port in RecoveryPorts)
            {
                var recovery = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                _sockets.Add(recovery);
                Listen(recovery, type => Recover(null, type));
            }

            Run(() => Discover(discovery));
            Run(() =>
            {
                while (true)
                {
                    var socket = control.AcceptSocket();
                    Run(() => Serve(new NetworkStream(socket, true)));
                }
            });
            Log(0, $"Cluster '{_name}' started with {_machines.Count} recording machines");
        }

        private void Discover(UdpClient discovery)
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                var data = discovery.Receive(ref from);
                if (data.Length != PacketDiscovery.Size)
                    continue;
                var request = FromBytes<PacketDiscovery>(data);
                if (request.Magic != PacketDiscovery.Signature || request.Kind != PacketDiscovery.Request)
                    continue;
                var reply = Bytes(new PacketDiscovery { Magic = PacketDiscovery.Signature, Kind = PacketDiscovery.Reply, ClusterName = _name });
                discovery.Send(reply, reply.Length, from);
            }
        }

        /// <summary>
        /// One control link: Identity first (answered by a status), then one reply per request.
        /// A request that breaks a rule of the cluster gets status 1 with a ClusterError.
        /// </summary>
        private void Serve(Stream client)
        {
            lock (_sync)
                _clients.Add(client);
            try
            {
                byte[] body;
                while ((body = ControlFrame.Read(client, out var command, out _)) != null)
                {
                    lock (_sync)
                    {
                        try
                        {
                            if (command == NetCommand.Identity)
                            {
                                Log(0, "Client " + Read<NetPacketIdentity>(body).Client + " connected");
                                Write(client, NetCommand.NotificationStatus, Status());
                                continue;
                            }

                            var reply = Handle(command, body);
                            ControlFrame.Write(client, reply.Key, 0, reply.Value);
                        }
                        catch (Exception ex) when (!(ex is IOException))
                        {
                            Log(0, $"{command} failed: {ex.Message}");
                            ControlFrame.Write(client, NetCommand.Ack, 1, Json(Error(ex.Message)));
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                lock (_sync)
                    _clients.Remove(client);
                client.Dispose();
            }
        }

        private static ClusterError Error(string text) => new ClusterError(new[] { new ErrorInfo(MachineId.Zero, 2, text) });

        private T Read<T>(byte[] body) => SerializationUtils.FromJson<T>(body, _context);

        private byte[] Json(object value) => SerializationUtils.ToJson(value, _context);

        private void Write(Stream client, NetCommand command, object message)
        {
            try
            {
                ControlFrame.Write(client, command, 0, Json(message));
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Sends a notification to every client; call under _sync.
        /// </summary>
        private void Push(NetCommand command, object message)
        {
            foreach (var client in _clients.ToArray())
                Write(client, command, message);
        }

        private GeneralState Idle => _capturing ? GeneralState.ReadyLive : GeneralState.Ready;

        private void RequireIdle()
        {
            if (_state != Idle)
                throw new InvalidOperationException($"The cluster is busy ({_state})");
        }

        private void SetState(GeneralState state)
        {
            _state = state;
            Push(NetCommand.NotificationStatus, Status());
            var used = (ulong)(Used(MediaLocation.Embedded) / _machines.Count);
            var usedGeneral = (ulong)(Used(MediaLocation.General) / _machines.Count);
            foreach (var machine in _machines)
            {
                var capacity = Capacity(machine);
                Push(NetCommand.NotificationMetrics, new MachineMetrics(machine.Id, used, usedGeneral, capacity, capacity));
            }
        }

        private ClusterStatus Status()
        {
            return new ClusterStatus
            {
                ManagerStatus = new ManagerStatus { General = _state, Subsystem = { CaptureDevicePowered = _powered } },
                MachineStatus = _machines.Select(x => new MachineStatus
                {
                    MachineId = x.Id, General = x.Offline ? GeneralState.Offline : _state, Endpoint = x.Endpoint,
                    RecoveryEndpoint = x.RecoveryEndpoint, Subsystem = { CaptureDevicePowered = _powered },
                    StreamingDevices = _devices.Where(d => d.Machine == x && x.IsLive((uint)d.Id.Id)).Select(d => d.Id).ToArray()
                }).ToArray(),
                StorageStatuses = new[] { MediaLocation.Embedded, MediaLocation.General }.Select(x =>
                {
                    var storage = Storage(x);
                    return new StorageStatus { Location = x, FreeSpace = storage.FreeSpace, RecordingTimeLeft = storage.RecordingTimeLeft };
                }).ToArray()
            };
        }

        private ulong Capacity(Recorder machine) =>
            (ulong)(long)_config.Children.First(x => x.MachineId == machine.Id).Values[CapacityId] << 30;

        private double Used(MediaLocation location) =>
            _media.Where(x => x.MediaLocation == location).SelectMany(x => x.Scenes).Sum(x => (double)x.MaxFrames * _jpeg.Length * _devices.Count);

        private NetStorageStatus Storage(MediaLocation location)
        {
            var free = _machines.Sum(x => (double)Capacity(x)) - Used(location);
            var bytesPerSecond = _devices.Sum(x => 1e6 / x.FramePeriod * _jpeg.Length);
            return new NetStorageStatus { Location = location, FreeSpace = (float)free, RecordingTimeLeft = (float)(free / bytesPerSecond) };
        }

        /// <summary>
        /// A long operation: its state, ten progress notifications, then finish and back to idle,
        /// unless a stop comes first.
        /// </summary>
        private void RunOperation(GeneralState state, Action finish)
        {
            RequireIdle();
            SetState(state);
            var operation = ++_operation;
            Run(() =>
            {
                for (var step = 1; step <= 10; step++)
                {
                    Thread.Sleep(100);
                    lock (_sync)
                    {
                        if (operation != _operation)
                            return;
                        Push(NetCommand.NotificationOperationProgress, new NetPacketOperationProgress
                        {
                            OperationProgress = step / 10f, StorageStatus1 = Storage(MediaLocation.Embedded), StorageStatus2 = Storage(MediaLocation.General)
                        });
                    }
                }

                Later(0, () =>
                {
                    if (operation != _operation)
                        return;
                    try
                    {
                        finish();
                    }
                    catch (Exception ex)
                    {
                        Log(0, $"{state} failed: {ex.Message}");
                        Push(NetCommand.NotificationError, Error(ex.Message));
                    }
                    SetState(Idle);
                });
            });
        }

        private void StopOperation(GeneralState state)
        {
            if (_state != state)
                return;
            _operation++;
            SetState(Idle);
        }

        /// <summary>
        /// Restart: the machine (or, for the manager, every control link) goes away and comes back
        /// half a second later. Quit: it stays away (for the manager: the cluster quits).
        /// </summary>
        private void Recover(Recorder machine, RecoverControlType type)
        {
            lock (_sync)
            {
                Log(machine?.Id.Id ?? 0, "Recovery command " + type);
                if (machine == null)
                {
                    if (type == RecoverControlType.QuitSoftware)
                        Later(0, () => Quit?.Invoke(this, EventArgs.Empty));
                    else
                        _clients.ForEach(x => x.Close());
                    return;
                }

                machine.Offline = true;
                machine.Drop();
                SetState(_state);
                if (type != RecoverControlType.QuitSoftware)
                    Later(500, () =>
                    {
                        machine.Offline = false;
                        SetState(_state);
                    });
            }
        }

        private byte[] Telemetry(Recorder machine)
        {
            lock (_sync)
                return Json(new MachineTelemetry
                {
                    Recording = new RecordingTelemetry
                    {
                        Streams = _devices.Where(x => x.Machine == machine).Select(x => new StreamTelemetry
                        {
                            Id = x.Id, Name = x.Name,
                            CapturedFrames = _recording != null ? Frames(x, DateTime.UtcNow - _recording.Time) : _captured.TryGetValue(x.Id.Id, out var frames) ? frames : 0
                        }).ToArray()
                    }
                });
        }

        private void Log(int machine, string text)
        {
            if (!_logs.TryGetValue(machine, out var log))
                _logs[machine] = log = new StringBuilder();
            log.AppendLine($"{DateTime.Now:HH:mm:ss.fff} {text}");
            Console.WriteLine($"[{machine}] {text}");
        }

        private void Later(int milliseconds, Action action)
        {
            Task.Delay(milliseconds).ContinueWith(_ =>
            {
                lock (_sync)
                    action();
            });
        }

        internal static void Run(Action loop)
        {
            new Thread(() =>
            {
                try
                {
                    loop();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        internal static void Listen(UdpClient recovery, Action<RecoverControlType> handle)
        {
            Run(() =>
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var data = recovery.Receive(ref from);
                    if (data.Length == sizeof(int))
                        handle((RecoverControlType)BitConverter.ToInt32(data, 0));
                }
            });
        }

        internal static byte[] Bytes<T>(T value) where T : struct
        {
            var bytes = new byte[Marshal.SizeOf(typeof(T))];
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }
            return bytes;
        }

        private static T FromBytes<T>(byte[] bytes) where T : struct
        {
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _sockets.ForEach(x => x.Dispose());
                _clients.ForEach(x => x.Close());
                _machines.ForEach(x => x.Dispose());
            }
        }
    }
}
