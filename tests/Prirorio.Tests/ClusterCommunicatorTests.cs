/*
 * Drives the session and communicator against the cluster that ClusterFixture starts, which has
 * two machines, four cameras and the name TestCluster. Every test in the Cluster collection shares
 * that one fixture, so a test that changes a storage path or a parameter sets it back before it
 * ends. A test acts through the session, then reads the fixture's event logs (statuses, progress,
 * frames, telemetry, settings, data links). Before acting, it takes a log's Count and passes it to
 * WaitFor by ref, so the wait looks at what follows rather than at events left by earlier tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Prirorio.Model;
using Prirorio.Network;
using Prirorio.Services;
using Xunit;

namespace Prirorio.Tests
{
    [Collection("Cluster")]
    public class ClusterCommunicatorTests
    {
        private static readonly Guid VolumeId = ClusterFixture.VolumeId;
        private readonly ClusterFixture _cluster;
        private readonly ICommunicationSession _session;

        public ClusterCommunicatorTests(ClusterFixture cluster)
        {
            _cluster = cluster;
            _session = cluster.Session;
        }

        /// <summary>
        /// Gives the same definition for every device; Definition stays null until the test copies
        /// it from the loaded settings, and the later calls resolve parameters with it.
        /// </summary>
        private class Resolver : IDeviceParameterDefinitionResolver
        {
            public DeviceParameterDefinition Definition;
            public DeviceParameterDefinition GetParametersDefinition(DeviceId deviceId) => Definition;
        }

        [Fact]
        public async Task ConnectsWithADataLinkPerMachineAndReadsConfigurationAndStatus()
        {
            var configuration = await _session.GetConfiguration();
            Assert.Equal("TestCluster", configuration.Manager.ClusterName);
            Assert.Equal(new[] { 1, 2 }, configuration.Machines.Select(x => x.Id.Id));
            Assert.All(configuration.Machines, x => Assert.Equal(MachineConnectionState.Connected, x.DataConnectionState));
            Assert.Equal(new[] { 1, 2, 3, 4 }, configuration.Devices.OfType<Camera>().Select(x => x.Id.Id));

            var status = await _session.QueryStatus();
            Assert.Equal(new[] { 1, 2 }, status.MachineStatus.Select(x => x.MachineId.Id));
            Assert.Equal(2, status.StorageStatuses.Length);

            // Keeps the current path, so the end of the test can put it back for the other tests
            // that share the cluster.
            var path = await _session.GetGeneralStoragePath();
            var directory = ClusterFixture.TempDirectory();
            Directory.CreateDirectory(Path.Combine(directory, "Sub"));
            await _session.SetLtsStoragePath(directory);
            Assert.Equal(directory, await _session.GetGeneralStoragePath());
            // Only the created subfolder is listed, with its full path, and a folder that does not
            // exist gives an empty list rather than an error.
            Assert.Equal(new[] { Path.Combine(directory, "Sub") }, await _session.GetDirectoryList(directory));
            Assert.Empty(await _session.GetDirectoryList(Path.Combine(directory, "Missing")));
            await _session.SetLtsStoragePath(path);

            var system = await _session.GetConfig();
            Assert.Equal(new[] { 1, 2 }, system.Machines.Select(x => x.MachineId.Id));
            // Changes one system parameter and one parameter of the second machine's second
            // device; both values must survive UploadConfig followed by a fresh GetConfig.
            system.Parameters[1] = 0x400L;
            system.Machines[1].CaptureHardware[0].Devices[1].Parameters[4] = 40L;
            await _session.UploadConfig(system);
            system = await _session.GetConfig();
            Assert.Equal(0x400L, system.Parameters[1]);
            Assert.Equal(40L, system.Machines[1].CaptureHardware[0].Devices[1].Parameters[4]);
        }

        [Fact]
        public async Task ChangesDeviceParametersAndKeepsStoredSets()
        {
            var camera = (await _session.GetConfiguration()).Devices[0];
            var resolver = new Resolver();
            // There is one settings entry per camera, and each starts with parameter 4 at 10000.
            var loaded = await _session.LoadDeviceSettings(typeof(Camera), resolver);
            Assert.Equal(4, loaded.Length);
            Assert.Equal(10000L, loaded[0].Parameters[4]);
            resolver.Definition = loaded[0].Parameters.Definition;

            var changed = await _session.ChangeDeviceParameters(new[]
            {
                new DeviceParametersGroup(camera, new[] { new KeyValuePair<int, object>(4, 20000), new KeyValuePair<int, object>(6, true), new KeyValuePair<int, object>(3, 50.0) })
            }, resolver);
            // The int 20000 comes back as the long 20000L and the bool comes back as sent, but
            // parameter 3 reads 25.0, not the 50.0 sent. ApplyDefferedParameters then reports 50.0
            // for it, and a second call finds nothing left to apply.
            Assert.Equal(new object[] { 20000L, true, 25.0 }, new[] { 4, 6, 3 }.Select(x => changed.Single().Parameters[x]));
            Assert.Equal(50.0, (await _session.ApplyDefferedParameters(typeof(Camera), resolver)).Single().Parameters[3]);
            Assert.Empty(await _session.ApplyDefferedParameters(typeof(Camera), resolver));

            await _session.SaveDeviceSettings(typeof(Camera), "Bright");
            Assert.Contains("Bright", await _session.ListStoredSettings(typeof(Camera)));
            // ExecuteAction with 7 leaves parameter 4 at 10000 again, so the 20000 seen after
            // loading "Bright" can only come from the stored set.
            Assert.Equal(10000L, (await _session.ExecuteAction(camera, 7, true, resolver)).Single().Parameters[4]);
            // Loading a stored set returns nothing here to check, so the new values are read from
            // the next Settings event, taking this camera's entry.
            var at = _cluster.Settings.Count;
            await _session.LoadDeviceSettings(typeof(Camera), "Bright");
            var updated = _cluster.Settings.WaitFor(x => true, ref at).Parameters.Single(x => x.DeviceId == camera.Id);
            Assert.Equal(20000L, updated.Parameters[4]);
            await _session.DeleteDeviceSettings(typeof(Camera), "Bright");
            Assert.Empty(await _session.ListStoredSettings(typeof(Camera)));
            // Runs the action once more, which the first call showed puts parameter 4 back at
            // 10000, so the tests that follow find it unchanged.
            await _session.ExecuteAction(camera, 7, true, resolver);
        }

        [Fact]
        public async Task ReadsAndWritesDeviceInfo()
        {
            var info = await _session.GetDeviceInfo();
            Assert.Equal(new[] { "Camera 1", "Camera 2", "Camera 3", "Camera 4" }, info.DeviceInfos.Select(x => x.Name));
            Assert.Equal(new[] { "Stand-in camera" }, info.DeviceInfos[0].ModelInfo.ModelNames);
            Assert.NotEmpty(info.DeviceMapInfo.MapBg);
            // Renames camera 3, then reads the info again to see that the new name was stored.
            info.DeviceInfos[2].Name = "Left";
            await _session.SetDeviceInfo(info);
            Assert.Equal("Left", (await _session.GetDeviceInfo()).DeviceInfos[2].Name);
        }

        [Fact]
        public async Task RecordingGoesThroughRecordingAndStoppingToANewScene()
        {
            // Record on the fixture runs a recording with the given name and returns the scene it
            // produced; the bounds below leave room for timing.
            var scene = await _cluster.Record("Recorded");
            Assert.Equal(("Recorded", "Scene 1"), (scene.Recording.RecordingName, scene.SceneName));
            Assert.InRange(scene.MinFrames, 5UL, 50UL);
            Assert.True(scene.Length > TimeSpan.FromMilliseconds(250));
        }

        [Fact]
        public async Task ListsMediaAndRenamesAndDeletesIt()
        {
            var scene = await _cluster.Record("Media");
            var recording = scene.Recording;
            // Renames the scene and the recording and sets a note, then lists only this recording
            // to see all three stored together.
            await _session.RenameScene(MediaLocation.Embedded, VolumeId, recording.RecordingId, scene.SceneId, "Take 2");
            await _session.RenameRecord(MediaLocation.Embedded, VolumeId, recording.RecordingId, "Renamed");
            await _session.UpdateNotes(scene, "Noted");
            var listed = (await _session.EnumerateMedia(MediaLocation.Embedded, recording.RecordingId)).Scenes.Single();
            Assert.Equal(("Take 2", "Renamed", "Noted"), (listed.SceneName, listed.Recording.RecordingName, listed.Note));
            Assert.Contains(listed.SceneId, (await _session.EnumerateMedia(MediaLocation.Embedded)).Scenes.Select(x => x.SceneId));

            var metadata = await _session.GetMediaExtInfo(MediaLocation.Embedded, VolumeId, recording.RecordingId, scene.SceneId);
            Assert.Equal(4, metadata.Length);
            // There is one metadata entry per camera, each a CameraRecordingMetadata whose frame
            // count lies within the scene's own MinFrames to MaxFrames.
            Assert.All(metadata, x => Assert.InRange((ulong)Assert.IsType<CameraRecordingMetadata>(x).FramesCount, scene.MinFrames, scene.MaxFrames));

            await _session.DeleteMedia(MediaLocation.Embedded, VolumeId, recording.RecordingId, scene.SceneId);
            Assert.Empty((await _session.EnumerateMedia(MediaLocation.Embedded, recording.RecordingId)).Scenes);
        }

        [Fact]
        public async Task MovesAndExportsWithProgress()
        {
            var scene = await _cluster.Record("Moved");
            // Both logs are counted before the move, so the waits below skip progress reports and
            // states from earlier tests.
            var at = _cluster.Statuses.Count;
            var progress = _cluster.Progress.Count;
            await _session.StartMove(scene);
            // The finished progress report carries a status for each of the two storages.
            Assert.Equal(2, _cluster.Progress.WaitFor(x => x.Progress == 1f, ref progress).StorageStatus.Length);
            _cluster.WaitForStates(ref at, x => x.ManagerStatus.General == GeneralState.Operational, ClusterFixture.IsIdle);
            // The cluster copies; the program deletes the source of a move itself.
            Assert.Single((await _session.EnumerateMedia(MediaLocation.Embedded, scene.Recording.RecordingId)).Scenes);
            var moved = (await _session.EnumerateMedia(MediaLocation.General, scene.Recording.RecordingId)).Scenes.Single();

            var destination = ClusterFixture.TempDirectory();
            // Exports only the first two cameras, so the fresh destination directory must end up
            // with two .mjpeg files.
            var cameras = (await _session.GetConfiguration()).Devices.Take(2).ToArray<IDeviceMetadata>();
            await _session.StartExport(moved, destination, cameras, 0, 0, 0, null);
            _cluster.Progress.WaitFor(x => x.Progress == 1f, ref progress);
            // at carries on from the move, so these states must come after the move's, first
            // Export and then idle.
            _cluster.WaitForStates(ref at, x => x.ManagerStatus.General == GeneralState.Export, ClusterFixture.IsIdle);
            Assert.Equal(2, Directory.GetFiles(destination, "*.mjpeg").Length);
        }

        [Fact]
        public async Task PlaysBackTheFramesOfAnOpenScene()
        {
            var scene = await _cluster.Record("Played");
            var at = _cluster.Statuses.Count;
            await _session.OpenMedia(scene);
            _cluster.WaitForStates(ref at, x => x.ManagerStatus.General == GeneralState.PlaybackMode);

            var camera = new DeviceId(3, typeof(Camera));
            var frames = _cluster.Frames.Count;
            // Plays camera 3 on stream id 77, which no other test here uses, so the wait below can
            // tell these frames apart from preview frames.
            await _session.Play(camera, 77, 0, 0, 0, 5, 0, null);
            var played = Enumerable.Range(0, (int)scene.MinFrames).Select(x => _cluster.Frames.WaitFor(f => f.Frame.StreamId == 77, ref frames).Frame).ToList();
            Assert.All(played, x => Assert.Equal(camera, x.DeviceId));
            // Frames must be numbered 0, 1, 2 and so on. In the ClusterStandIn recorder the number
            // is the position divided by the frame period, so each step must move the position by
            // exactly one frame period.
            Assert.Equal(Enumerable.Range(0, played.Count).Select(x => (ulong)x), played.Select(x => x.FrameNumber));

            // Waits for idle after closing, so the next test does not start in playback mode.
            await _session.CloseMedia();
            _cluster.WaitForStates(ref at, ClusterFixture.IsIdle);
        }

        [Fact]
        public async Task APreviewFrameIsACameraFrameWithAJpegThatDecodes()
        {
            var camera = (await _session.GetConfiguration()).Devices[1];
            await _session.PowerOnDevices();
            var frames = _cluster.Frames.Count;
            await _session.StartPreview(camera, 5, 0, null);
            // Takes the first frame on stream 5 after the count, then stops the preview before
            // asserting, so a failed check does not leave it running.
            var (frame, jpeg) = _cluster.Frames.WaitFor(x => x.Frame.StreamId == 5, ref frames);
            await _session.StopPreview(camera);
            Assert.Equal((camera.Id, 64, 48), (frame.DeviceId, frame.Width, frame.Height));

            // Decompress is expected to return 0 when writing into a buffer of four bytes per
            // pixel: 64 × 48 × 4 = 12288 bytes.
            Assert.Equal(0, JpegDecompressorTests.Decompress(jpeg, new byte[frame.Width * frame.Height * 4]));
        }

        [Fact]
        public void TelemetryArrivesPerMachine()
        {
            var at = _cluster.Telemetry.Count;
            // No session call is needed because telemetry arrives without being asked for; machine
            // 2 must report the streams of cameras 3 and 4.
            var telemetry = _cluster.Telemetry.WaitFor(x => x.MachineId.Id == 2, ref at).Telemetry;
            Assert.Equal(new[] { 3, 4 }, telemetry.Recording.Streams.Select(x => x.Id.Id));
        }

        [Fact]
        public async Task ARestartTakesTheMachineOfflineAndBack()
        {
            var at = _cluster.Statuses.Count;
            var links = _cluster.DataStreams.Count;
            await _cluster.Communicator.RestartMachine(new MachineId(2), false);
            // MachineStatus[1] is machine 2, since the statuses are listed as 1 and then 2; its
            // state must go Offline and later leave Offline.
            _cluster.WaitForStates(ref at, x => x.MachineStatus[1].General == GeneralState.Offline, x => x.MachineStatus[1].General != GeneralState.Offline);
            // After the restart, both data links must be connected again.
            _cluster.DataStreams.WaitFor(x => x.ConnectedDataStreams.Count == 2, ref links);
            Assert.Contains("SoftReset", Encoding.UTF8.GetString((await _session.GetLogs()).Single(x => x.Id == 2).Log));
        }

        [Fact]
        public async Task FailuresSurfaceAsExceptions()
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => ClusterFixture.Connect().Communicate());

            // A random recording id matches no recording, so the failure comes back as a
            // ClusterErrorException carrying one machine error.
            var error = await Assert.ThrowsAsync<ClusterErrorException>(() => _session.RenameRecord(MediaLocation.Embedded, VolumeId, Guid.NewGuid(), "None"));
            Assert.StartsWith("No recording", error.Error.MachineErrors.Single().Text);

            // Without a general storage the cluster has no list for it and answers with no data.
            var path = await _session.GetGeneralStoragePath();
            await _session.SetLtsStoragePath("");
            var noList = await Assert.ThrowsAsync<Exception>(() => _session.EnumerateMedia(MediaLocation.General));
            // The path is put back before the message is checked, so a wrong message still leaves
            // the shared cluster with its storage path.
            await _session.SetLtsStoragePath(path);
            Assert.Equal("Missing media list in the response", noList.Message);
        }

        [Fact]
        public async Task DiscoveryFindsTheStandInByName()
        {
            // Needs a broadcast-capable interface besides lo (CI's private namespace has one). Started
            // off the test's synchronization context, so that ClusterFound is raised at once.
            var discovery = new ClusterDiscovery();
            var found = new Events<ClusterInfo>();
            discovery.ClusterFound += (sender, e) => found.Add(e);
            await Task.Run(discovery.StartDiscovery);
            // found starts empty, so the wait begins at its first event.
            var at = 0;
            try
            {
                found.WaitFor(x => x.Name == "TestCluster", ref at);
            }
            finally
            {
                // Stops discovery whether or not the cluster was found, so it does not keep
                // running after the test.
                await discovery.Stop();
            }
        }

        [Fact]
        public async Task DiscoveryResumesWhenItsErrorHandlerStartsItAgain()
        {
            // A failing ClusterFound handler ends the run; Error's handler starts it again.
            var discovery = new ClusterDiscovery();
            var found = new Events<ClusterInfo>();
            discovery.ClusterFound += (sender, e) =>
            {
                found.Add(e);
                // Only the first report throws, so later reports are just recorded.
                if (found.Count == 1)
                    throw new InvalidOperationException();
            };
            discovery.Error += (sender, e) => discovery.StartDiscovery();
            await Task.Run(discovery.StartDiscovery);
            var at = 0;
            try
            {
                found.WaitFor(x => true, ref at);
                // at is now past the first event, so this wait needs a TestCluster report that
                // arrived after the throw, from the run the Error handler started.
                found.WaitFor(x => x.Name == "TestCluster", ref at);
            }
            finally
            {
                await discovery.Stop();
            }
        }
    }
}
