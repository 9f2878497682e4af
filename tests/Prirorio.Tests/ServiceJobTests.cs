/*
 * Has ApplicationService build a real session against the cluster that ClusterFixture runs, then
 * drives the session's services and checks their effects on that cluster. xUnit builds a new
 * instance for each test, so each test gets its own master container, MainVm and
 * ApplicationService. SessionPage is the only page, so the selected tab exposes the current
 * session's container and records the recording, power and backup events. Get<T> resolves from
 * that container. A new session replaces the page, which lets tests detect a reconnect by
 * comparing pages. Tests that restart the manager wait for the fixture's own link before ending,
 * so later tests can still use it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using NLog.Config;
using NLog.Targets;
using Prirorio.ClusterStandIn;
using Prirorio.Events;
using Prirorio.Model;
using Prirorio.Network;
using Prirorio.Services;
using Prirorio.Services.Application;
using Prirorio.Services.RemoteControl;
using Prirorio.Services.RemoteControl.Requests;
using Prirorio.Services.Settings;
using Prirorio.ViewModels;
using Prism.Events;
using Unity;
using Xunit;

namespace Prirorio.Tests
{
    /// <summary>
    /// The program's services as ApplicationService builds them for each session, connected to the
    /// stand-in cluster. WPF cannot run here: Initialize (which may shut the application down) is
    /// replaced by choosing the stand-in and connecting through Restart; KeyboardService and
    /// NotificationService are held by the master container, so the session start leaves them out;
    /// MachineManager is built without its WPF parts.
    /// </summary>
    [Collection("Cluster")]
    public class ServiceJobTests : IDisposable
    {
        private readonly ClusterFixture _cluster;
        /// <summary>
        /// Pages holds only SessionPage, so the selected tab is always one.
        /// SyncClientLogLevelWithServer is what the log-level test relies on.
        /// </summary>
        private readonly Configuration _configuration = new Configuration { Pages = { typeof(SessionPage) }, CameraParametersUpdateTimeout = 50, SyncClientLogLevelWithServer = true };
        private readonly MainVm _mainVm;
        /// <summary>
        /// Holds IsReady from each SystemStatusChangedEvent, in the order the events arrive.
        /// </summary>
        private readonly Events<bool> _readiness = new Events<bool>();
        private readonly ApplicationService _app;
        private readonly RmtQueryService _remote;

        /// <summary>
        /// The page the session's tabs are built from: it keeps the session and what its events said.
        /// </summary>
        public class SessionPage
        {
            public readonly IUnityContainer Container;
            /// <summary>
            /// Each list keeps the values of its event in arrival order. Errors keeps only the
            /// errors of the latest recording event.
            /// </summary>
            public readonly Events<bool> Recording = new Events<bool>(), Powered = new Events<bool>(), Backup = new Events<bool>();
            public string Errors;

            public SessionPage(IUnityContainer container, IEventAggregator events)
            {
                Container = container;
                // PublisherThread runs the handlers synchronously as the event is published.
                // keepSubscriberReferenceAlive makes the aggregator hold them strongly, so they
                // stay subscribed for the whole session.
                events.GetEvent<RecordingStateChangedEvent>().Subscribe(x =>
                {
                    Errors = x.Errors;
                    Recording.Add(x.IsRecording);
                }, ThreadOption.PublisherThread, true);
                events.GetEvent<CamerasPowerChangedEvent>().Subscribe(x => Powered.Add(x.ArePowered), ThreadOption.PublisherThread, true);
                events.GetEvent<BackupStateChangedEvent>().Subscribe(x => Backup.Add(x.IsRunning), ThreadOption.PublisherThread, true);
            }
        }

        public ServiceJobTests(ClusterFixture cluster)
        {
            _cluster = cluster;
            var context = SynchronizationContext.Current;
            // A plain SynchronizationContext is current while MainVm and ApplicationService are
            // built, so any context they capture queues work to the thread pool. The previous
            // context is restored at 409.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            var master = new UnityContainer();
            var events = new EventAggregator();
            // The subscription is made before ApplicationService exists, so no readiness change
            // can be missed.
            events.GetEvent<SystemStatusChangedEvent>().Subscribe(x => _readiness.Add(x.IsReady), ThreadOption.PublisherThread, true);
            var remote = new RmtEventAggregator();
            _mainVm = new MainVm(_configuration, events, new RmtRequestSubscriber(remote));
            master.RegisterInstance(_configuration);
            master.RegisterInstance<IEventAggregator>(events);
            master.RegisterInstance(remote);
            master.RegisterInstance<IConfigurationService>(new ConfigurationService());
            master.RegisterInstance(_mainVm);
            master.RegisterType<KeyboardService>();
            master.RegisterType<NotificationService>();
            _app = new ApplicationService(master, null, events, new ClusterCommunicatorFactory(), null, _configuration, _mainVm, new RmtRequestSubscriber(remote));
            master.RegisterInstance(_app);
            // Uses the same RmtEventAggregator as the program, so its queries reach the handlers
            // the session registers.
            _remote = new RmtQueryService(remote);
            SynchronizationContext.SetSynchronizationContext(context);
            // Chooses the cluster at the loopback discovery port by writing the private field.
            typeof(ApplicationService).GetField("_currentCluster", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(_app, new ClusterInfo("TestCluster", new IPEndPoint(IPAddress.Loopback, Cluster.DiscoveryPort)));
            // Restart is not awaited; readiness is polled for up to 10 s instead.
            _app.Restart();
            WaitUntil(() => _app.IsReady);
        }

        public void Dispose()
        {
            _app.Dispose();
        }

        /// <summary>
        /// After the manager's restart, until the fixture's own link is back.
        /// </summary>
        private void WaitForTheFixtureLink()
        {
            WaitUntil(() =>
            {
                try
                {
                    // Communicate throws InvalidOperationException while the link is down, which
                    // counts as not back yet.
                    return _cluster.Communicator.Communicate() != null;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            });
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // The condition is tested before the deadline on every pass, 20 ms apart, so a
            // condition met at the last moment still passes. After 10 s it throws.
            for (var until = DateTime.UtcNow.AddSeconds(10); !condition(); Thread.Sleep(20))
            {
                if (DateTime.UtcNow > until)
                    throw new TimeoutException();
            }
        }

        /// <summary>
        /// A new session brings a new page, so a Page different from an earlier one means the
        /// program has reconnected.
        /// </summary>
        private SessionPage Page => (SessionPage)_mainVm.SelectedTab;

        private T Get<T>() => Page.Container.Resolve<T>();

        /// <summary>
        /// A new MachineManager on each call, built from the current session's services with nulls
        /// for the WPF parts.
        /// </summary>
        private MachineManager Machines() =>
            new MachineManager(Get<IMachineRepository>(), Get<IClusterCommunicator>(), Get<IEventAggregator>(), null, _configuration, Get<PreviewManager>(), null);

        /// <summary>
        /// Reads the status cached in the session's repository rather than asking the cluster.
        /// </summary>
        private bool IsIdle => ClusterFixture.IsIdle(Get<IMachineRepository>().Manager.Status);

        private Task<TResponse> Query<TRequest, TResponse>(TRequest request) where TRequest : RmtRequestBase<TResponse>, new() where TResponse : RmtResponseBase, new() =>
            _remote.Query<TRequest, TResponse>(request, 10000);

        /// <summary>
        /// Records a scene of about 300 ms and waits until the cluster is idle again.
        /// </summary>
        private async Task<Scene> Record(string recording, string scene)
        {
            await Machines().PowerOnCameras();
            // at is taken before the start, so the first WaitFor sees the event the start causes.
            // With x => true, WaitFor takes the next event and the assert checks its value: true
            // while recording, false once stopped.
            var at = Page.Recording.Count;
            var info = await Get<RecordingManager>().StartRecording(recording, scene);
            Assert.True(Page.Recording.WaitFor(x => true, ref at));
            await Task.Delay(300);
            await Get<RecordingManager>().StopRecording();
            Assert.False(Page.Recording.WaitFor(x => true, ref at));
            Assert.True(string.IsNullOrEmpty(Page.Errors), Page.Errors);
            WaitUntil(() => IsIdle);
            // The new scene is read back from Recordings storage by the SceneId that
            // StartRecording returned.
            return (await Get<StorageManager>().GetStorage(MediaLocation.Recordings)).FindScene(info.SceneId);
        }

        [Fact]
        public async Task TheSystemIsReadyWhileTheClusterIsThereAndAnswersRemoteStatus()
        {
            Assert.True((await Query<SystemStatusRequest, RmtSimpleResponse<SystemStatusInfo>>(new SystemStatusRequest())).Data.IsReady);
            var status = (await Query<ClusterStatusRequest, RmtSimpleResponse<ManagerStatus>>(new ClusterStatusRequest())).Data;
            // The remote reply is a separate object from the repository's status but carries the
            // same general state.
            Assert.NotSame(Get<IMachineRepository>().Manager.Status, status);
            Assert.Equal(Get<IMachineRepository>().Manager.Status.General, status.General);
            Assert.Equal(new[] { "Recorder 1", "Recorder 2" }, Get<IMachineRepository>().Machines.Select(x => x.Name));
            // The cameras report parameters shortly after connecting, so the test waits until all
            // four are active with a width above zero.
            WaitUntil(() => Get<IMachineRepository>().GetDevices<Camera>().Count(x => x.IsActive && x.Parameters.Width > 0) == 4);

            // The manager's restart drops every control link; the program connects again.
            var page = Page;
            // at is taken before the restart, so the readiness must first drop and then return.
            var at = _readiness.Count;
            try
            {
                await Get<IClusterCommunicator>().RestartMachine(MachineId.Zero, false);
                _readiness.WaitFor(x => !x, ref at);
                _readiness.WaitFor(x => x, ref at);
                WaitUntil(() => Page != page);
                Assert.Null(_app.LastError);
            }
            finally
            {
                // Runs even when an assert fails, so the fixture's link is back for the tests that
                // follow.
                WaitForTheFixtureLink();
            }
        }

        [Fact]
        public async Task ConnectsAgainThroughACommunicatorSwappedIn()
        {
            var manager = (ClusterCommunicatorManager)Get<IClusterCommunicator>();
            // Keeps the current communicator so it can be disposed once the replacement is in
            // place.
            var old = (IDisposable)typeof(ClusterCommunicatorManager).GetField("_clusterCommunicator", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(manager);
            var page = Page;
            var communicator = new ClusterCommunicatorFactory().Create(new ClusterInfo("TestCluster", new IPEndPoint(IPAddress.Loopback, Cluster.DiscoveryPort)), _configuration, null);
            manager.SetCommunicator(communicator);
            old.Dispose();
            // Disposing the old communicator must make the program lose readiness before the new
            // one starts.
            WaitUntil(() => !_app.IsReady);
            communicator.Start();
            WaitUntil(() => _app.IsReady && Page != page);
            // Opening a session within the timeout shows that the new link works.
            using (await Get<IClusterCommunicator>().Communicate().WithTimeout())
                Assert.Null(_app.LastError);
        }

        [Fact]
        public async Task PowersCamerasOffAndOn()
        {
            var machines = Machines();
            // Powering on first makes the power-off a real change that raises an event.
            await machines.PowerOnCameras();
            var at = Page.Powered.Count;
            await machines.PowerOffCameras();
            Assert.False(Page.Powered.WaitFor(x => true, ref at));
            await machines.PowerOnCameras();
            Assert.True(Page.Powered.WaitFor(x => true, ref at));
            Assert.True(Get<IMachineRepository>().Manager.Status.Subsystem.CaptureDevicePowered);
            Assert.Equal(OperationCode.None, Get<IMachineRepository>().Manager.CurrentOperation);
        }

        [Fact]
        public async Task ChangesParametersOfOneCameraOrOfItsGroupAndRunsActions()
        {
            var machines = Machines();
            var cameras = Get<IMachineRepository>().GetDevices<Camera>().ToArray();
            // The cluster's camera settings before any edit, used below to show that only the
            // intended values changed.
            var before = await _cluster.Session.LoadDeviceSettings(typeof(Camera), (IDeviceParameterDefinitionResolver)null);
            // This edit stays pending until a later edit releases it.
            var first = machines.UpdateBasicSingle(cameras[0], new[] { new KeyValuePair<int, object>(4, 20000L) });
            // An edit that fails leaves the pending one to be released by the next.
            await Assert.ThrowsAsync<NullReferenceException>(() => machines.UpdateBasicSingle(cameras[0], null));
            var last = machines.UpdateBasicSingle(cameras[0], new[] { new KeyValuePair<int, object>(4, 30000L) });
            // The released edit ends with null, while the last edit returns the camera with the
            // value 30000.
            Assert.Null(await first.WithTimeout());
            Assert.Equal(30000L, (await last).Parameters[4]);
            // An update applied to cameras[0] and to the other camera in its group.
            await machines.UpdateBasicMultiple(cameras[0], new[] { new KeyValuePair<DeviceParameterUpdateId, object>(new DeviceParameterUpdateId(5, 0), 2.5) });

            var group = cameras.Where(x => x.GroupId == cameras[0].GroupId).ToArray();
            Assert.Equal(2, group.Length);
            var onCluster = await _cluster.Session.LoadDeviceSettings(typeof(Camera), (IDeviceParameterDefinitionResolver)null);
            // Only cameras[0], first in the cluster's order, has the new value 30000. The other
            // cameras keep their values from before.
            Assert.Equal(new object[] { 30000L }.Concat(before.Skip(1).Select(x => x.Parameters[4])), onCluster.Select(x => x.Parameters[4]));
            Assert.Equal(before.Select((x, i) => group.Contains(cameras[i]) ? 2.5 : x.Parameters[5]), onCluster.Select(x => x.Parameters[5]));
            // cameras[2] is expected to be the other member of cameras[0]'s group.
            Assert.Equal(2.5, cameras[2].Parameters[5]);

            await machines.ExecuteActionSingle(cameras[0], new DeviceParameterUpdateId(7, 0), 1L);
            // The values asserted after each action are those the cluster sets; they are read from
            // the local camera objects.
            Assert.Equal(10000L, cameras[0].Parameters[4]);
            await machines.ExecuteActionMultiple(cameras[0], new DeviceParameterUpdateId(7, 0), 1L);
            Assert.Equal(1.0, cameras[2].Parameters[5]);
        }

        [Fact]
        public async Task RecordsAndPicksUpARecordingRunningAfterAReconnect()
        {
            await Machines().PowerOnCameras();
            var info = await Get<RecordingManager>().StartRecording("Picked up", "Take");
            // Counting from 0 here and again after the reconnect reads each page's first recording
            // event.
            var at = 0;
            Assert.True(Page.Recording.WaitFor(x => true, ref at));

            var page = Page;
            await Get<IClusterCommunicator>().RestartMachine(MachineId.Zero, false);
            // The manager restarts while recording. The new session's first event must say that a
            // recording is running.
            WaitUntil(() => _app.IsReady && Page != page);
            at = 0;
            Assert.True(Page.Recording.WaitFor(x => true, ref at));
            await Get<RecordingManager>().StopRecording();
            Assert.False(Page.Recording.WaitFor(x => true, ref at));
            WaitUntil(() => IsIdle);
            WaitForTheFixtureLink();
            // The recording resumed after the reconnect still holds exactly one scene.
            Assert.Equal("Take", (await _cluster.Session.EnumerateMedia(MediaLocation.Embedded, info.RecordingId)).Scenes.Single().SceneName);
        }

        [Fact]
        public async Task ListsBothStoragesWithFreeSpaceAlsoRemotely()
        {
            var scene = await Record("Listed", "Take");
            var storage = Get<StorageManager>();
            Assert.Equal("Listed", scene.Recording.RecordingName);
            Assert.NotNull(await storage.GetStorage(MediaLocation.General));
            Assert.True(storage.GetStorageStatus(MediaLocation.Lts).FreeSpace > 0);

            var space = (await Query<StorageStatusRequest, RmtSimpleResponse<StorageStatusInfo>>(new StorageStatusRequest())).Data;
            Assert.True(space.RecordingStorageFreeSpace > 0 && space.GeneralStorageBytesFreeSpace > 0);
            var list = (await Query<StorageListRequest, RmtSimpleResponse<StorageListInfo>>(new StorageListRequest { Location = MediaLocation.Recordings })).Data;
            var listed = list.Recordings.Single(x => x.RecordingId == scene.Recording.RecordingId).Scenes.Single();
            // The listed scene has its name and no error.
            Assert.Equal(("Take", null), (listed.Name, listed.Error));
        }

        [Fact]
        public async Task MovesASceneToGeneralStorageOrAbortsTheMove()
        {
            var media = Get<MediaManager>();
            var storage = Get<StorageManager>();
            var kept = await Record("Moved", "Kept");
            var at = Page.Backup.Count;
            var aborted = media.Start(MediaProcessingAction.Move, kept);
            // The move counts as started once the backup event reports that it is running.
            Assert.True(Page.Backup.WaitFor(x => true, ref at));
            await media.Abort().WithTimeout();
            await aborted.WithTimeout();
            // After the abort the scene is still in embedded storage.
            Assert.NotNull((await storage.GetStorage(MediaLocation.Embedded)).FindScene(kept.SceneId));

            // The second move starts only after the aborted one has left the cluster idle.
            WaitUntil(() => IsIdle);
            await media.Start(MediaProcessingAction.Move, kept).WithTimeout();
            Assert.Null((await storage.GetStorage(MediaLocation.Embedded)).FindScene(kept.SceneId));
            Assert.NotNull((await storage.GetStorage(MediaLocation.General)).FindScene(kept.SceneId));
        }

        [Fact]
        public async Task DeletesScenesAndRecordings()
        {
            var first = await Record("Deleted", "First");
            var second = await Record("Deleted", "Second");
            // A second scene under the same recording name goes into the same recording.
            Assert.Equal(first.Recording.RecordingId, second.Recording.RecordingId);
            var media = Get<MediaManager>();
            await media.Delete(MediaLocation.Embedded, first);
            var storage = await Get<StorageManager>().GetStorage(MediaLocation.Embedded);
            // Deleting the first scene leaves only "Second" in that recording.
            Assert.Equal(new[] { "Second" }, storage.GetScenes().Where(x => x.Recording.RecordingId == first.Recording.RecordingId).Select(x => x.SceneName));
            await media.Delete(MediaLocation.Embedded, storage.FindRecording(first.Recording.RecordingId));
            Assert.Null((await Get<StorageManager>().GetStorage(MediaLocation.Embedded)).FindRecording(first.Recording.RecordingId));
        }

        [Fact]
        public async Task RenamesRecordingsAndScenesAndEditsNotes()
        {
            var scene = await Record("Named", "Take");
            var storage = Get<StorageManager>();
            await storage.RenameRecord(scene.Recording, "Renamed");
            await storage.RenameScene(scene, "Retaken");
            await storage.EditNote(scene, "Noted");
            var reloaded = (await storage.GetStorage(MediaLocation.Recordings)).FindScene(scene.SceneId);
            Assert.Equal(("Renamed", "Retaken", "Noted"), (reloaded.Recording.RecordingName, reloaded.SceneName, reloaded.Note));
            // The note is also checked on the cluster, not only in the program's reloaded copy.
            Assert.Equal("Noted", (await _cluster.Session.EnumerateMedia(MediaLocation.Embedded, scene.Recording.RecordingId)).Scenes.Single().Note);
        }

        [Fact]
        public async Task SetsTheGeneralStoragePathAndListsFolders()
        {
            var storage = Get<StorageManager>();
            var previous = Get<IMachineRepository>().Manager.GeneralStoragePath;
            var path = ClusterFixture.TempDirectory();
            // One subfolder, which is what EnumeraStoragePath must list.
            Directory.CreateDirectory(Path.Combine(path, "Folder"));
            try
            {
                Assert.True(await storage.SetLtsStoragePath(path));
                Assert.Equal(path, await _cluster.Session.GetGeneralStoragePath());
                Assert.Equal(path, (await storage.GetStorage(MediaLocation.Lts)).Path);
                Assert.Equal(new[] { Path.Combine(path, "Folder") }, await storage.EnumeraStoragePath(path));
            }
            finally
            {
                // The previous path is restored even when an assert fails.
                await storage.SetLtsStoragePath(previous);
            }
        }

        [Fact]
        public async Task ExportsASceneOrStopsTheExport()
        {
            var scene = await Record("Exported", "Take");
            var tasks = Get<LongRunningTaskManager>();
            var cameras = Get<IMachineRepository>().GetDevices<Camera>().Take(2).ToArray<IDeviceMetadata>();
            var destination = Path.Combine(ClusterFixture.TempDirectory(), "Export");
            ILongRunningTaskContainer Export()
            {
                // Each export opens its own session and disposes it after the task has started.
                using (var session = Get<IClusterCommunicator>().Communicate().WithTimeout().Result)
                    return tasks.StartLongRunningTask(new ExportTask(Get<IMachineRepository>(), scene, destination, cameras, 0, 0, 0, null), session).WithTimeout().Result;
            }

            var stopped = Export();
            await tasks.StopLongRunningTask();
            await stopped.WaitForCompletion().WithTimeout();
            // Stopping the task at once means the destination folder is never created.
            Assert.False(Directory.Exists(destination));
            await Export().WaitForCompletion().WithTimeout();
            // A full export writes two files, with two cameras chosen.
            Assert.Equal(2, Directory.GetFiles(destination).Length);
        }

        [Fact]
        public async Task TheClientLogLevelFollowsTheServers()
        {
            // Loads the NLog.config next to the program's assembly. The asserts below assume it
            // has exactly one rule and one file target.
            LogManager.Configuration = new XmlLoggingConfiguration(Path.Combine(Path.GetDirectoryName(typeof(ApplicationService).Assembly.Location), "NLog.config"));
            var rule = LogManager.Configuration.LoggingRules.Single();
            var file = ((FileTarget)LogManager.Configuration.AllTargets.Single()).FileName.Render(LogEventInfo.CreateNullEvent());
            // The log file is deleted first so the search below finds only this run's text.
            File.Delete(file);
            Assert.True(rule.IsLoggingEnabledForLevel(LogLevel.Debug));
            using (var session = await Get<IClusterCommunicator>().Communicate())
                await _app.ConfigureSession(session);
            // The stand-in's level 3 switches off the two lowest levels.
            Assert.Equal(new[] { false, false, true, true, true, true }, LogLevel.AllLoggingLevels.Select(rule.IsLoggingEnabledForLevel));
            LogManager.Flush();
            // Flush writes the pending entries before the file is read.
            Assert.Contains("Changing log level to 'Info'", File.ReadAllText(file));
        }
    }
}
