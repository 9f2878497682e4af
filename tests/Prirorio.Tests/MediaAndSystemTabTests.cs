/*
 * Drives the media management tab and the System tab on the shared cluster through the services a
 * session builds, with every service and view model created on a private UiThread. InitializeAsync
 * runs the cluster events' configuration subscriptions and then their initialization subscriptions
 * with a session. Tests send remote requests through an RmtQueryService on the same
 * RmtEventAggregator that the services subscribe to. They then poll view-model state with Until,
 * because updates arrive asynchronously. The last two tests exercise TreeNode rows on their own
 * over mocked folders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Moq;
using Prirorio.Controls;
using Prirorio.Events;
using Prirorio.Model;
using Prirorio.Services;
using Prirorio.Services.Application;
using Prirorio.Services.RemoteControl;
using Prirorio.Services.RemoteControl.Requests;
using Prirorio.ViewModels.MediaManagementTab;
using Prirorio.ViewModels.SystemTab;
using Prism.Events;
using Xunit;

namespace Prirorio.Tests
{
    /// <summary>
    /// The media manager and System tabs on the session's services against the stand-in, built on a
    /// UI thread in the session's order: tabs first, then the configuration and initialization
    /// callbacks. Remote requests go through the query service as the HTTP API sends them. No dialog
    /// service: it needs WPF.
    /// </summary>
    [Collection("Cluster")]
    public class MediaAndSystemTabTests : IAsyncLifetime
    {
        private readonly ClusterFixture _cluster;
        private readonly UiThread _ui = new UiThread();
        /// <summary>
        /// One instance is shared by every service, so the subscriptions gathered while they are
        /// built are the ones that InitializeAsync invokes.
        /// </summary>
        private readonly ClusterEventsService _clusterEvents = new ClusterEventsService();
        private EventAggregator _events;
        private RmtEventAggregator _remote;
        private MachineRepository _repository;
        private LongRunningTaskManager _tasks;
        private StorageManager _storage;
        private MediaManager _media;
        private MediaManagementVm _tab;
        private SystemVm _system;

        public MediaAndSystemTabTests(ClusterFixture cluster)
        {
            _cluster = cluster;
            var communicator = cluster.Communicator;
            // All services are built in one Invoke, so any that capture the current
            // SynchronizationContext capture the UiThread.
            _ui.Invoke(() =>
            {
                _events = new EventAggregator();
                _remote = new RmtEventAggregator();
                _repository = new MachineRepository(communicator, _events, _clusterEvents, Mock.Of<IConfigurationService>());
                _tasks = new LongRunningTaskManager(_repository, _events, communicator);
                _storage = new StorageManager(communicator, _events, new Configuration(), _repository, _clusterEvents, new RmtRequestSubscriber(_remote));
                _media = new MediaManager(_events, communicator, _clusterEvents, _storage, _repository, _tasks, new RmtRequestSubscriber(_remote));
                _tab = new MediaManagementVm(_media, _storage, _tasks, _repository, communicator, _clusterEvents, _events, null, new RmtRequestSubscriber(_remote));
                // Invoke needs a result, so the lambda returns the SystemVm it assigns.
                return _system = new SystemVm(_repository, communicator, _events, null,
                    new MachineManager(_repository, communicator, _events, null, new Configuration(), null, null));
            });
        }

        public async Task InitializeAsync()
        {
            var session = _cluster.Session;
            // Configuration subscriptions finish before the initialization ones start.
            await _clusterEvents.InvokeConfigurationSubsriptions(session);
            await _clusterEvents.InvokeInitializationSubsriptions(session);
        }

        public Task DisposeAsync()
        {
            // Disposes in reverse order of creation on the UI thread, consumers before the
            // services they use.
            return _ui.Invoke(() =>
            {
                _tab.Dispose();
                _media.Dispose();
                _storage.Dispose();
                _tasks.Dispose();
                _repository.Dispose();
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// A query waits up to 10000 for its reply; the constraint admits only requests answered
        /// with an untyped simple response.
        /// </summary>
        private Task<RmtSimpleResponse<object>> Query<T>(T request) where T : RmtRequestBase<RmtSimpleResponse<object>>, new() =>
            new RmtQueryService(_remote).Query<T, RmtSimpleResponse<object>>(request, 10000);

        private static async Task Until(Func<bool> condition)
        {
            // Polls every 20 ms and throws after 10 s; the condition is tested before the
            // deadline, so a success found late still passes.
            for (var until = DateTime.UtcNow.AddSeconds(10); !condition(); await Task.Delay(20))
                if (DateTime.UtcNow > until)
                    throw new TimeoutException();
        }

        /// <summary>
        /// As after a recording of the session, the storage learns of the new scene.
        /// </summary>
        private async Task<Scene> Record(string name)
        {
            var scene = await _cluster.Record(name);
            // Publishing StorageAffectedEvent for Recordings is how the storage and the tab learn
            // of the scene; the fixture's Record only records it on the cluster.
            _events.GetEvent<StorageAffectedEvent>().Publish(new StorageAffectedEventArgs(MediaLocation.Recordings, scene));
            return scene;
        }

        /// <summary>
        /// Matches scenes by SceneId, not by reference, across all recording rows.
        /// </summary>
        private static bool Listed(RecordingItemVm[] storage, Scene scene) => storage.Any(x => x.Scenes.Any(s => s.Scene.SceneId == scene.SceneId));

        [Fact]
        public async Task CopiesASceneFoundByIdOrByNamesAndStopsACopy()
        {
            var byId = await Record("Copied by id");
            var byNames = await Record("Copied by names");
            // A null error only means the request was accepted; the copy finishes later, hence the
            // wait on GeneralStorage.
            Assert.Null((await Query(new StartUploadRequest { SceneId = byId.SceneId })).Error);
            await Until(() => Listed(_tab.GeneralStorage, byId));
            // A finished copy leaves the scene listed in RecordingStorage as well.
            Assert.True(Listed(_tab.RecordingStorage, byId));
            // Finds the scene by recording and scene name instead; every scene from Record is
            // named "Scene 1".
            Assert.Null((await Query(new StartUploadRequest { RecordingName = "Copied by names", SceneName = "Scene 1" })).Error);
            await Until(() => Listed(_tab.GeneralStorage, byNames));
            var unknown = Guid.NewGuid();
            // An unknown id is answered with an error naming that guid.
            Assert.Equal($"Unable to find scene with guid: {unknown}", (await Query(new StartUploadRequest { SceneId = unknown })).Error.Message);

            var stopped = await Record("Stopped");
            await Query(new StartUploadRequest { SceneId = stopped.SceneId });
            // Waits until the tab reports the Move operation, so the stop below meets a running
            // copy.
            await Until(() => _tab.CurrentOperation == OperationCode.Move.GetDescription());
            // A Copy press while it runs starts nothing.
            _ui.Invoke(() =>
            {
                // Selects the first scene and presses Copy on the UI thread; the 0 is returned
                // only because Invoke needs a value.
                _tab.RecordingStorage.SelectMany(x => x.Scenes).First().IsSelected = true;
                _tab.CopyCommand.Execute(null);
                return 0;
            });
            Assert.Null((await Query(new StopUploadRequest())).Error);
            // After the stop the scene stays in recording storage, and the tab stops processing.
            await Until(() => Listed(_tab.RecordingStorage, stopped) && !_tab.IsProcessing);
            Assert.False(Listed(_tab.GeneralStorage, stopped));
        }

        [Fact]
        public async Task ExportsWithTheRequestedSettingsAndStops()
        {
            var scene = await Record("Exported");
            var path = ClusterFixture.TempDirectory();
            // Counted before the request, so the wait below sees only this export's states.
            var at = _cluster.Statuses.Count;
            // The values come back in the log line checked below: 40000-80000, flags 1, mkv_h265
            // as Matroska H265 and low as Low.
            Assert.Null((await Query(new StartExportRequest
            {
                SceneId = scene.SceneId, CameraName = "Camera 2", ExportFormat = StartExportRequest.Format.mkv_h265,
                Quality = StartExportRequest.CompressionQuality.low, ExportPath = path, Start = 40000, End = 80000, Flags = 1
            })).Error);
            _cluster.WaitForStates(ref at, x => x.ManagerStatus.General == GeneralState.Export, ClusterFixture.IsIdle);
            // Only one file is written: the one for Scene 1 and Camera 2, named with .mjpeg.
            Assert.Equal(new[] { "Scene 1 Camera 2.mjpeg" }, Directory.GetFiles(path).Select(Path.GetFileName));
            // The log with Id 0 is read as UTF-8 text to find the export line.
            var log = Encoding.UTF8.GetString((await _cluster.Session.GetLogs()).Single(x => x.Id == 0).Log);
            Assert.Contains($"Exporting Scene 1, 40000-80000 (flags 1), into {path} as Matroska H265 Low", log);
            // An unknown camera name is refused with an error that quotes it.
            Assert.Equal("Unable to find camera \"None\"", (await Query(new StartExportRequest { SceneId = scene.SceneId, CameraName = "None" })).Error.Message);

            path = ClusterFixture.TempDirectory();
            at = _cluster.Statuses.Count;
            // A second export, with only scene and path set, is stopped once it is running; its
            // directory ends up empty.
            Assert.Null((await Query(new StartExportRequest { SceneId = scene.SceneId, ExportPath = path })).Error);
            // Waits on the repository's manager status, so the stop is sent only after the export
            // has begun.
            await Until(() => _repository.Manager.Status.General == GeneralState.Export);
            Assert.Null((await Query(new StopExportRequest())).Error);
            _cluster.WaitForStates(ref at, x => x.ManagerStatus.General == GeneralState.Export, ClusterFixture.IsIdle);
            Assert.Empty(Directory.GetFiles(path));
        }

        [Fact]
        public async Task SetsTheGeneralStoragePathAndListsItsFolders()
        {
            // Kept so that the last step can restore it, because the shared cluster keeps the path
            // for later tests.
            var previous = _tab.GeneralStoragePath;
            var path = ClusterFixture.TempDirectory();
            Directory.CreateDirectory(Path.Combine(path, "Sub"));
            Assert.Null((await Query(new SetStoragePathRequest { Path = path })).Error);
            // Folders lists the single subdirectory Sub by its full path.
            await Until(() => _tab.Folders.SequenceEqual(new[] { Path.Combine(path, "Sub") }));
            Assert.Equal(path, await _cluster.Session.GetGeneralStoragePath());
            await Query(new SetStoragePathRequest { Path = previous });
        }

        [Fact]
        public async Task SystemTabListsTheMachinesAndFollowsOneGoingOfflineAndBack()
        {
            await Until(() => _system.Machines.Length == 2);
            Assert.Equal(new[] { "Recorder 1", "Recorder 2" }, _system.Machines.Select(x => x.Name));
            // Every machine starts connected and free of errors, with a status beginning with
            // Ready.
            Assert.All(_system.Machines, x => Assert.True(x.IsConnected && !x.IsError && x.Status.StartsWith("Ready")));
            Assert.All(_system.Machines, x => Assert.Equal(InputDeviceType.Camera, x.InputDevices.Single().Type));

            var machine = _system.Machines[1];
            var states = new Events<(bool IsConnected, string Status)>();
            // Each property change records the connection flag and the status together, so the
            // sequence can be waited on in order.
            machine.PropertyChanged += (sender, e) => states.Add((machine.IsConnected, machine.Status));
            var at = 0;
            await _cluster.Communicator.RestartMachine(machine.Machine.Id, false);
            // Offline and disconnected must be seen first; the second wait searches only after
            // that match.
            states.WaitFor(x => !x.IsConnected && x.Status == "Offline", ref at);
            states.WaitFor(x => x.IsConnected, ref at);
        }

        /// <summary>
        /// A folder of the tree rows (the media tab's rows take their sort directions from the same
        /// file); leaves are plain strings. Typed object: a Prirorio.Controls type in a signature here
        /// loads that assembly at discovery, and Mono's XAML then fails the settings tests.
        /// </summary>
        private static object Folder(IEnumerable items) => Mock.Of<IObservableTreeItem>(x => x.GetChildren() == items && x.IsSelectable);

        [Fact]
        public void TreeRowsFollowChangesUnderACollapsedFolder()
        {
            var subItems = new ObservableCollection<object> { "X" };
            var sub = Folder(subItems);
            var a = Folder(new[] { sub });
            var rows = new List<TreeNode>();
            // Create fills rows with the visible rows under the root, which is not itself a row;
            // Children[0] is the node for a.
            var aNode = TreeNode.Create(rows, Folder(new object[] { a, "B" })).Children[0];
            // Expanding sub while a is collapsed adds no rows, yet sub keeps following its
            // collection: Y shows up once a expands.
            aNode.Children[0].IsExpanded = true;
            subItems.Add("Y");
            Assert.Equal(new object[] { a, "B" }, rows.Select(x => x.Data));
            aNode.IsExpanded = true;
            Assert.Equal(new object[] { a, sub, "X", "Y", "B" }, rows.Select(x => x.Data));

            // X is removed and sub collapsed while a is hidden; when a expands again, sub appears
            // with no rows beneath it.
            aNode.IsExpanded = false;
            subItems.RemoveAt(0);
            aNode.Children[0].IsExpanded = false;
            Assert.Equal(new object[] { a, "B" }, rows.Select(x => x.Data));
            aNode.IsExpanded = true;
            Assert.Equal(new object[] { a, sub, "B" }, rows.Select(x => x.Data));
        }

        [Fact]
        public void SortedTreeRowsPutAnItemAddedAtTheTopInItsPlace()
        {
            var items = new ObservableCollection<object> { "bb", "a" };
            var rows = new List<TreeNode>();
            // Sorts by string length, ascending.
            TreeNode.Create(rows, Folder(items)).SetSort(new[] { new SortDescription(nameof(string.Length), ListSortDirection.Ascending) });
            // Although it is inserted at index 0, ccc takes its place by length, last.
            items.Insert(0, "ccc");
            Assert.Equal(new object[] { "a", "bb", "ccc" }, rows.Select(x => x.Data));
        }
    }
}
