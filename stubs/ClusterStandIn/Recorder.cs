// Stand-in for the recording cluster: one recording machine. It sends preview and playback frames
// and telemetry on its data link (TCP) and takes recovery datagrams on its own UDP port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Prirorio.Model;
using Prirorio.Network.Communicator;
using Prirorio.Network.DataContracts;

namespace Prirorio.ClusterStandIn
{
    /// <summary>
    /// Imitates one recording machine. It accepts any number of data links on a loopback TCP port,
    /// sends each frame to all of them, and drops a link whose send fails. Recovery datagrams on
    /// its own UDP port go to the recover callback. Each playing camera has its own timer, which
    /// sends the same JPEG with the stream position as its timestamp and advances the position by
    /// Step until it passes End. Telemetry from the callback goes out every half second unless
    /// Offline is set.
    /// </summary>
    class Recorder : IDisposable
    {
        /// <summary>
        /// A preview (endless, from 0) or a playback: one frame every PeriodMs; positions are
        /// timestamps in µs, FramePeriod is the camera's time between frames.
        /// </summary>
        public class Stream
        {
            public uint DeviceId;
            public ulong StreamId, Position, End, Step, FramePeriod;
            public int PeriodMs;
            public Timer Timer;
        }

        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly UdpClient _recovery = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly List<Socket> _links = new List<Socket>();
        private readonly Dictionary<uint, Stream> _streams = new Dictionary<uint, Stream>();
        private readonly byte[] _jpeg;
        private readonly Timer _telemetry;
        private readonly Func<Recorder, byte[]> _telemetryBody;

        public MachineId Id { get; }
        public IPEndPoint Endpoint { get; }
        public IPEndPoint RecoveryEndpoint => (IPEndPoint)_recovery.Client.LocalEndPoint;
        public bool Offline { get; set; }

        public Recorder(int id, byte[] jpeg, Func<Recorder, byte[]> telemetry, Action<Recorder, RecoverControlType> recover)
        {
            Id = new MachineId(id);
            _jpeg = jpeg;
            _listener.Start();
            Endpoint = (IPEndPoint)_listener.LocalEndpoint;
            Cluster.Run(() =>
            {
                while (true)
                {
                    var socket = _listener.AcceptSocket();
                    lock (_links)
                        _links.Add(socket);
                }
            });
            Cluster.Listen(_recovery, type => recover(this, type));
            _telemetryBody = telemetry;
            _telemetry = new Timer(_ => SendTelemetry(), null, 500, 500);
        }

        /// <summary>
        /// The machine's recording telemetry: every half second, and when a recording stops.
        /// </summary>
        public void SendTelemetry()
        {
            if (!Offline)
                Send(Frame(StreamType.Telemetery, Cluster.Bytes(new TelemetryStreamHeader { DataType = TelemetryStreamHeader.ValueType.Values }), _telemetryBody(this)));
        }

        public void Play(Stream stream)
        {
            lock (_streams)
            {
                Stop(x => x.DeviceId == stream.DeviceId);
                _streams[stream.DeviceId] = stream;
                stream.Timer = new Timer(_ => Tick(stream), null, 0, Math.Max(1, stream.PeriodMs));
            }
        }

        /// <summary>
        /// The cameras whose live preview runs (a playback stream has an end).
        /// </summary>
        public bool IsLive(uint deviceId)
        {
            lock (_streams)
                return _streams.TryGetValue(deviceId, out var stream) && stream.End == ulong.MaxValue;
        }

        public void ChangeSpeed(uint deviceId, ulong step, int periodMs)
        {
            lock (_streams)
            {
                if (!_streams.TryGetValue(deviceId, out var stream))
                    throw new InvalidOperationException($"Camera {deviceId} is not playing");
                stream.Step = step;
                stream.Timer.Change(0, Math.Max(1, periodMs));
            }
        }

        public void Stop(Func<Stream, bool> which)
        {
            lock (_streams)
            {
                foreach (var stream in _streams.Values.Where(which).ToArray())
                {
                    stream.Timer.Dispose();
                    _streams.Remove(stream.DeviceId);
                }
            }
        }

        /// <summary>
        /// The machine drops its links and streams, as it does when it restarts or quits.
        /// </summary>
        public void Drop()
        {
            Stop(x => true);
            lock (_links)
            {
                _links.ForEach(x => x.Close());
                _links.Clear();
            }
        }

        private void Tick(Stream stream)
        {
            lock (stream)
            {
                if (stream.Position > stream.End)
                {
                    Stop(x => x == stream);
                    return;
                }

                Send(Frame(StreamType.Video, Cluster.Bytes(new StreamDeviceHeader
                {
                    DeviceType = DefaultSerializationContext.CameraNetDeviceType,
                    DeviceId = stream.DeviceId,
                    StreamId = stream.StreamId
                }).Concat(Cluster.Bytes(new VideoStreamFrameHeader
                {
                    FrameNumber = stream.Position / stream.FramePeriod,
                    TimeStamp = stream.Position,
                    Width = Jpeg.Width,
                    Height = Jpeg.Height
                })).ToArray(), _jpeg));
                stream.Position += Math.Max(1, stream.Step);
            }
        }

        private static byte[] Frame(StreamType type, byte[] extraHeader, byte[] data)
        {
            return Cluster.Bytes(new StreamHeader { StreamType = type, ExtraHeaderSize = extraHeader.Length, DataSize = data.Length })
                .Concat(extraHeader).Concat(data).ToArray();
        }

        private void Send(byte[] frame)
        {
            lock (_links)
            {
                foreach (var link in _links.ToArray())
                {
                    try
                    {
                        link.Send(frame);
                    }
                    catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is IOException)
                    {
                        link.Close();
                        _links.Remove(link);
                    }
                }
            }
        }

        public void Dispose()
        {
            _telemetry.Dispose();
            Drop();
            _listener.Stop();
            _recovery.Close();
        }
    }
}
