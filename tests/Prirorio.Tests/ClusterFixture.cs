/*
 * Gives every test in the Cluster collection one shared, running cluster and a communicator
 * connected to it, plus recorders of what that communicator reports. The constructor starts
 * StandIn and routes each communicator event into its Events recorder. It then starts the
 * communicator and blocks until two data streams are connected. Tests read a recorder's Count
 * before acting and pass it to WaitFor, so only items that arrive afterwards are searched. Record
 * drives one recording through the session and returns its scene; Dispose stops the communicator
 * before the cluster and then deletes the temporary root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Prirorio.ClusterStandIn;
using Prirorio.Events;
using Prirorio.Model;
using Prirorio.Network;
using Prirorio.Services;
using Prism.Events;
using Xunit;

namespace Prirorio.Tests
{
    /// <summary>
    /// What an event delivered, in order; WaitFor waits at most 10 s for a match.
    /// </summary>
    public class Events<T>
    {
        /// <summary>
        /// The list is also the lock object: Add pulses it and WaitFor waits on it, so both must
        /// keep locking this same instance.
        /// </summary>
        private readonly List<T> _items = new List<T>();

        public int Count
        {
            get { lock (_items) return _items.Count; }
        }

        public void Add(T item)
        {
            lock (_items)
            {
                _items.Add(item);
                // PulseAll rather than Pulse, since each waiter checks its own match and index; a
                // single pulse could wake a waiter that has no use for the new item while another
                // keeps sleeping.
                Monitor.PulseAll(_items);
            }
        }

        /// <summary>
        /// The first match at index from or later; from moves past it.
        /// </summary>
        public T WaitFor(Func<T, bool> match, ref int from)
        {
            // The deadline is fixed once per call, so repeated wake-ups for non-matching items
            // never extend the total wait beyond 10 s.
            var until = DateTime.UtcNow.AddSeconds(10);
            lock (_items)
            {
                // from moves past each non-matching item, so on return it points just after the
                // match and a following WaitFor continues from there.
                for (; ; from++)
                {
                    while (from == _items.Count)
                    {
                        var left = until - DateTime.UtcNow;
                        // Wait releases the lock while sleeping and returns false if left passes
                        // without a pulse. For example, 9.9 s in with nothing new, one more empty
                        // 0.1 s wait throws.
                        if (left <= TimeSpan.Zero || !Monitor.Wait(_items, left))
                            throw new TimeoutException("No matching " + typeof(T).Name);
                    }
                    if (match(_items[from]))
                        return _items[from++];
                }
            }
        }
    }

    /// <summary>
    /// The stand-in cluster (its ports are fixed, so one for all tests) and a communicator connected
    /// to it on loopback, as the program builds it.
    /// </summary>
    public sealed class ClusterFixture : IDisposable
    {
        public static readonly Guid VolumeId = Guid.NewGuid();
        public readonly Cluster StandIn = new Cluster("TestCluster", 2);
        /// <summary>
        /// Field initializers run before the constructor body, so the communicator exists before
        /// StandIn starts but is started only at the constructor's end.
        /// </summary>
        public readonly IClusterCommunicator Communicator = Connect();
        public readonly Events<ClusterStatus> Statuses = new Events<ClusterStatus>();
        public readonly Events<DataStreamConnectionInfo> DataStreams = new Events<DataStreamConnectionInfo>();
        public readonly Events<MachineOperationProgressChangedEventArgs> Progress = new Events<MachineOperationProgressChangedEventArgs>();
        public readonly Events<TelemetryReceivedEventArgs> Telemetry = new Events<TelemetryReceivedEventArgs>();
        public readonly Events<DeviceSettingsUpdatedEventArgs> Settings = new Events<DeviceSettingsUpdatedEventArgs>();
        public readonly Events<(CameraDataFrame Frame, byte[] Jpeg)> Frames = new Events<(CameraDataFrame, byte[])>();

        public ClusterFixture()
        {
            StandIn.Start();
            Communicator.ClusterStatusReceived += (sender, e) => Statuses.Add(e.Status);
            Communicator.DataStreamConnectivityChanged += (sender, e) => DataStreams.Add(e);
            Communicator.CurrentOperationProgressChanged += (sender, e) => Progress.Add(e);
            Communicator.TelemetryReceived += (sender, e) => Telemetry.Add(e);
            Communicator.SettingsUpdated += (sender, e) => Settings.Add(e);
            // Frames are released after Publish, so the bytes are copied on the publisher thread.
            Communicator.PlaybackEventsSink.GetEvent<NewPreviewFrameEvent>().Subscribe(frame =>
            {
                var jpeg = new byte[frame.FrameData.GetStream().Length];
                frame.FrameData.GetStream().Read(jpeg, 0, jpeg.Length);
                Frames.Add(((CameraDataFrame)frame, jpeg));
            }, ThreadOption.PublisherThread, true);
            // Started only after every handler is attached, so no early status or data-stream
            // report is lost.
            Communicator.Start();
            var at = 0;
            // Blocks the first test of the collection for up to 10 s; a timeout throws and fails
            // the whole fixture.
            DataStreams.WaitFor(x => x.ConnectedDataStreams.Count == 2, ref at);
        }

        /// <summary>
        /// Loopback on the cluster's fixed DiscoveryPort, which is why one fixture must serve all
        /// tests.
        /// </summary>
        public static readonly ClusterInfo Info = new ClusterInfo("TestCluster", new IPEndPoint(IPAddress.Loopback, Cluster.DiscoveryPort));

        public static IClusterCommunicator Connect() => new ClusterCommunicatorFactory().Create(Info, new Configuration(), null);

        /// <summary>
        /// Each read calls Communicate again and blocks on its result, so two reads give two
        /// sessions.
        /// </summary>
        public ICommunicationSession Session => Communicator.Communicate().Result;

        public static bool IsIdle(ClusterStatus status) => IsIdle(status.ManagerStatus);

        public static bool IsIdle(ManagerStatus status) => status.General == GeneralState.Ready || status.General == GeneralState.ReadyLive;

        private static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "Prirorio.Tests." + Guid.NewGuid());

        public static string TempDirectory() => Directory.CreateDirectory(Path.Combine(TempRoot, Guid.NewGuid().ToString())).FullName;

        /// <summary>
        /// The states must appear in the given order, each searched from just after the previous
        /// match; at ends after the last one.
        /// </summary>
        public void WaitForStates(ref int at, params Func<ClusterStatus, bool>[] states)
        {
            foreach (var state in states)
                Statuses.WaitFor(state, ref at);
        }

        /// <summary>
        /// Records one scene of about 300 ms, through Recording, Stopping and back to idle.
        /// </summary>
        public async Task<Scene> Record(string name)
        {
            var session = Session;
            await session.PowerOnDevices();
            // Counted after powering on and before starting, so only statuses from this recording
            // are searched.
            var at = Statuses.Count;
            var recordId = Guid.NewGuid();
            await session.StartRecording("Volume", name, "Scene 1", VolumeId, recordId, Guid.NewGuid());
            await Task.Delay(300);
            await session.TriggerRecording();
            await session.StopRecording();
            WaitForStates(ref at, x => x.ManagerStatus.General == GeneralState.Recording, x => x.ManagerStatus.General == GeneralState.Stopping, IsIdle);
            // Single throws unless exactly one scene carries this recordId.
            return (await session.EnumerateMedia(MediaLocation.Embedded, recordId)).Scenes.Single();
        }

        public void Dispose()
        {
            Communicator.Dispose();
            StandIn.Dispose();
            if (Directory.Exists(TempRoot))
                Directory.Delete(TempRoot, true);
        }
    }

    /// <summary>
    /// xUnit creates one ClusterFixture for every class in this collection and runs those classes
    /// one at a time.
    /// </summary>
    [CollectionDefinition("Cluster")]
    public class ClusterCollection : ICollectionFixture<ClusterFixture>
    {
    }
}
