/*
 * Exercises the service layer against a mocked cluster communicator and session, with one real
 * Prism EventAggregator shared by the services under test. The test-class fields form a small fake
 * cluster. There is a Manager whose status SetState changes before publishing
 * ClusterStatusChangedEvent, and a repository mock that returns that manager and no machines. The
 * communicator mock hands back the same session mock on every Communicate call, so Verify sees
 * calls made by any service. Each test builds its services from these shared pieces and drives
 * them with published events. TaskTimeout bounds every await at ten seconds, so a hung service
 * fails the test rather than stalling it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Moq;
using Prirorio.Events;
using Prirorio.Model;
using Prirorio.Services;
using Prirorio.Services.Application;
using Prirorio.Services.RemoteControl;
using Prism.Events;
using Xunit;

namespace Prirorio.Tests
{
    public class ServiceRulesTests
    {
        /// <summary>
        /// Starts Ready; SetState mutates this same instance, so services reading it through the
        /// repository see each change.
        /// </summary>
        private readonly Manager _manager = new Manager { Status = new ManagerStatus { General = GeneralState.Ready } };
        private readonly IMachineRepository _repository;
        private readonly Mock<ICommunicationSession> _session = new Mock<ICommunicationSession>();
        private readonly Mock<IClusterCommunicator> _communicator = new Mock<IClusterCommunicator>();
        private readonly EventAggregator _aggregator = new EventAggregator();

        public ServiceRulesTests()
        {
            // The expression form of Mock.Of sets up both properties at once; Machines is an empty
            // collection.
            _repository = Mock.Of<IMachineRepository>(x => x.Manager == _manager && x.Machines == new MachinesCollection(new Machine[0]));
            // Every Communicate returns one shared session, so call counts on it add up across all
            // services.
            _communicator.Setup(x => x.Communicate()).ReturnsAsync(_session.Object);
        }

        /// <summary>
        /// The status is changed before the event goes out because the published args are empty and
        /// subscribers must read the new state from the manager.
        /// </summary>
        private void SetState(GeneralState state, bool generalStorageIsFull = false)
        {
            _manager.Status.General = state;
            _manager.Status.Subsystem.GeneralStorageIsFull = generalStorageIsFull;
            _aggregator.GetEvent<ClusterStatusChangedEvent>().Publish(new ClusterStatusChangedEventArgs());
        }

        [Fact]
        public async Task TasksFollowTheClusterStateAndANewTaskIsRefusedWhileOneRuns()
        {
            var tasks = new LongRunningTaskManager(_repository, _aggregator, _communicator.Object);
            var recording = new List<bool>();
            // PublisherThread runs the handler inside Publish, so the list is filled before the
            // next assertion; the last argument keeps the lambda referenced so it is not
            // collected.
            _aggregator.GetEvent<RecordingStateChangedEvent>().Subscribe(x => recording.Add(x.IsRecording), ThreadOption.PublisherThread, true);
            // A fresh task per call: the first attempt is refused and a second one is started
            // later.
            RecordingTask Recording() => new RecordingTask(_aggregator, _repository, new Configuration(), "Rec", Guid.NewGuid(), "Take", Guid.NewGuid());

            SetState(GeneralState.Operational);
            Assert.True(tasks.TryTrackLongRunningTask(new MoveTask(_aggregator, _repository), out var move));
            // While the move is tracked, starting a recording throws.
            await Assert.ThrowsAsync<InvalidOperationException>(() => tasks.StartLongRunningTask(Recording(), _session.Object));

            // A full general storage aborts the move; the move ends when the cluster leaves Operational.
            SetState(GeneralState.Operational, true);
            // Storage filling up while Operational must stop the backup exactly once.
            _session.Verify(x => x.StopBackup(), Times.Once());
            SetState(GeneralState.Ready);
            await move.WaitForCompletion().WithTimeout();

            // The expected StartRecording arguments are the volume "Volume" and the recording and
            // take names passed to the task.
            var container = await tasks.StartLongRunningTask(Recording(), _session.Object).WithTimeout();
            _session.Verify(x => x.StartRecording("Volume", "Rec", "Take", It.IsAny<Guid>(), It.IsAny<Guid>(), It.IsAny<Guid>()));
            SetState(GeneralState.Recording);
            // Entering Recording alone does not complete the task.
            Assert.False(container.WaitForCompletion().IsCompleted);
            // Stopping carries the started flag too; the recording still ends.
            SetState(GeneralState.Stopping);
            await container.WaitForCompletion().WithTimeout();
            // One started notification, then one ended, and nothing else.
            Assert.Equal(new[] { true, false }, recording);
        }

        [Fact]
        public async Task StorageReloadsOnlyWhatWasMarked()
        {
            var recording = new Recording(MediaLocation.Recordings, new Volume(Guid.NewGuid(), "V"), Guid.NewGuid(), "Rec", DateTime.Now);
            var scene = new Scene(Guid.NewGuid(), recording, "Take", DateTime.Now, TimeSpan.Zero);
            var calls = new List<string>();
            Action whileLoading = null;
            // Logs which query each enumeration was: no recording id means the whole location, a
            // recording id without a scene means one recording, both mean one scene.
            _session.Setup(x => x.EnumerateMedia(MediaLocation.Recordings, It.IsAny<Guid?>(), It.IsAny<Guid?>()))
                .ReturnsAsync((MediaLocation l, Guid? r, Guid? s) =>
                {
                    calls.Add(r == null ? "all" : s == null ? "recording" : "scene");
                    whileLoading?.Invoke();
                    // Only a single-scene query sees the rename to "Gone" and comes back empty;
                    // whole and per-recording queries always return the scene.
                    var scenes = s == null || scene.SceneName != "Gone" ? new[] { scene } : new Scene[0];
                    return new MediaList(l, new StorageStatus { Location = l }, scenes);
                });
            // The RMT subscriber gets its aggregator from NewRmtEventAggregator below.
            var storage = new StorageManager(_communicator.Object, _aggregator, new Configuration(), _repository, new ClusterEventsService(), new RmtRequestSubscriber(NewRmtEventAggregator()));
            var affected = _aggregator.GetEvent<StorageAffectedEvent>();

            await storage.GetStorage(MediaLocation.Recordings);
            await storage.GetStorage(MediaLocation.Recordings);
            // The second call is served from cache, so only one enumeration happened.
            Assert.Equal(new[] { "all" }, calls);

            scene.SceneName = "Gone";
            // Although published for Ssd, this mark makes the Recordings cache refetch just the
            // scene, which now comes back empty.
            affected.Publish(new StorageAffectedEventArgs(MediaLocation.Ssd, recording.RecordingId, scene.SceneId));
            Assert.Empty((await storage.GetStorage(MediaLocation.Recordings)).GetScenes());
            // The delete marks the whole recording, so the scene mark published next adds no query
            // of its own.
            await storage.DeleteScene(MediaLocation.Recordings, scene);
            // A scene of a recording already marked is not fetched on its own.
            affected.Publish(new StorageAffectedEventArgs(MediaLocation.Recordings, recording.RecordingId, scene.SceneId));
            Assert.Single((await storage.GetStorage(MediaLocation.Recordings)).GetScenes());
            // A null recording id marks the whole location, giving the fourth entry "all".
            affected.Publish(new StorageAffectedEventArgs(MediaLocation.Recordings, null));
            await storage.GetStorage(MediaLocation.Recordings);
            // A connection change drops the cache too, giving the last "all".
            _aggregator.GetEvent<MachinesConnectionChangedEvent>().Publish(new MachinesConnectionChangedEventArgs());
            await storage.GetStorage(MediaLocation.Recordings);
            Assert.Equal(new[] { "all", "scene", "recording", "all", "all" }, calls);

            // A mark made while a load awaits the cluster is read by the next load.
            whileLoading = () =>
            {
                // Cleared first so the hook fires on one load only.
                whileLoading = null;
                affected.Publish(new StorageAffectedEventArgs(MediaLocation.Recordings, recording.RecordingId, scene.SceneId));
            };
            // Marks some other scene so the next load runs a scene query and the hook fires inside
            // it.
            affected.Publish(new StorageAffectedEventArgs(MediaLocation.Recordings, recording.RecordingId, Guid.NewGuid()));
            await storage.GetStorage(MediaLocation.Recordings);
            // Forgets earlier calls so the Verify below sees only the following load.
            _session.Invocations.Clear();
            await storage.GetStorage(MediaLocation.Recordings);
            // The scene marked during the previous load is fetched now rather than lost.
            _session.Verify(x => x.EnumerateMedia(MediaLocation.Recordings, recording.RecordingId, scene.SceneId));
        }

        [Fact]
        public async Task SubscriptionsWithClosuresAndStaticMethodsAreCalled()
        {
            var events = new ClusterEventsService();
            // A closure capturing path, reachable only through the service.
            SubscribeListing(events, "Folder");
            events.SubscribeForClusterConfiguration(QueryStatus, 0);
            // Forcing a collection before invoking shows that the closure and the static method
            // subscriptions survive it, as the Verify calls below require.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            await events.InvokeInitializationSubsriptions(_session.Object).WithTimeout();
            await events.InvokeConfigurationSubsriptions(_session.Object).WithTimeout();
            _session.Verify(x => x.GetDirectoryList("Folder"));
            _session.Verify(x => x.QueryStatus());
        }

        private static void SubscribeListing(ClusterEventsService events, string path) =>
            events.SubscribeForClusterInitialization(session => session.GetDirectoryList(path), 0);

        private static Task QueryStatus(ICommunicationSession session) => session.QueryStatus();

        [Fact]
        public async Task PreviewsRestartWithNewCapsAndResumeAfterAFailedStop()
        {
            // An active camera whose parameters have only a root definition, enough for
            // PreviewManager to consider it.
            var camera = new Camera(new DeviceId(1, typeof(Camera)), new MachineId(1), 1) { IsActive = true, Parameters = new CameraParameters(new DeviceParameterDefinition(0, "Root", null, false)) };
            Mock.Get(_repository).Setup(x => x.GetDevices<Camera>()).Returns(new[] { camera });
            Mock.Get(_repository).Setup(x => x.GetDevice<Camera>(camera.Id)).Returns(camera);
            var caps = new List<uint>();
            // Each start marks the camera streaming and records the caps argument it was given.
            _session.Setup(x => x.StartPreview(camera, It.IsAny<ulong>(), It.IsAny<uint>(), It.IsAny<object>()))
                .Callback((ICaptureDevice d, ulong id, uint c, object p) => { camera.IsStreaming = true; caps.Add(c); }).ReturnsAsync(1UL);
            _session.Setup(x => x.StopPreview(camera)).Callback(() => camera.IsStreaming = false).Returns(Task.CompletedTask);
            var previews = new PreviewManager(_communicator.Object, _aggregator, _repository, new ClusterEventsService());
            // Reports the cameras as powered so previews may start.
            _aggregator.GetEvent<CamerasPowerChangedEvent>().Publish(new CamerasPowerChangedEventArgs(true));

            previews.StartPreview(camera.Id, Mock.Of<IScaleSelector>(), 1);
            // Previews start in the background, so the test polls for up to ten seconds.
            Assert.True(SpinWait.SpinUntil(() => caps.Count == 1, 10000));
            // Asking again with caps 2 restarts the preview, giving caps 1 then 2.
            previews.StartPreview(camera.Id, Mock.Of<IScaleSelector>(), 2);
            Assert.True(SpinWait.SpinUntil(() => caps.Count == 2, 10000));
            Assert.Equal(new uint[] { 1, 2 }, caps);

            // The stop done by WithPreivew now fails.
            _session.Setup(x => x.StopCapturingFrames()).ThrowsAsync(new InvalidOperationException());
            await Assert.ThrowsAsync<InvalidOperationException>(() => previews.WithPreivew(session => Task.CompletedTask));
            // The exception reaches the caller, yet the preview is still restarted, a third start.
            Assert.True(SpinWait.SpinUntil(() => caps.Count == 3, 10000));
        }

        [Fact]
        public void DifferencesHoldChangedParametersAndPropertiesButNotIgnoredOnes()
        {
            // Gain is a plain integer, Temperature is read-only and Reset is a button; only Gain
            // should count as a change.
            var definition = new DeviceParameterDefinition(0, "Root", null, false)
            {
                Children =
                {
                    new IntegerDeviceParameterDefinition(1, "Gain", null, false),
                    new IntegerDeviceParameterDefinition(2, "Temperature", null, false) { IsReadOnly = true },
                    new ButtonDeviceParameterDefinition(3, "Reset", null, false)
                }
            };
            var camera = new Camera(new DeviceId(1, typeof(Camera)), new MachineId(1), 1) { Parameters = new CameraParameters(definition) };
            // The same value on all three so any difference comes from the edits below.
            foreach (var id in new[] { 1, 2, 3 })
                camera.Parameters[id] = 0L;
            // An independent copy, so editing it leaves camera untouched.
            var edited = Utility.DeepClone(camera);
            edited.Parameters[1] = 5L;
            edited.Parameters[2] = 5L;
            edited.Parameters[3] = 5L;
            edited.ShowZebra = true;
            edited.Name = "Renamed";

            var template = new ObjectDifferenceBuilder().BuildObjectDifferenceTempate(typeof(Camera));
            var difference = template.BuildDifference(camera, edited);
            // Gain and ShowZebra; the read-only parameter, the button and Name are left out.
            Assert.Equal(2, difference.Changes.Length);
            Assert.Equal(1, difference.Changes.OfType<DeviceParametersAccessor>().Single().Key);

            // Built on the same Parent as the found change so the intersection keeps only
            // parameter 1.
            var parametersOnly = difference.Intersect(new ObjectsDifference(new IPropertyAccesssor[] { new DeviceParametersAccessor(difference.Changes.OfType<DeviceParametersAccessor>().Single().Parent, 1) }));
            // Copies from edited into camera only what the difference holds.
            parametersOnly.Apply(camera, edited);
            Assert.Equal(5L, camera.Parameters[1]);
            Assert.False(camera.ShowZebra);
            difference.Apply(camera, edited);
            Assert.True(camera.ShowZebra);
            // Even a full apply leaves the read-only parameter at 0 and the never-set Name null.
            Assert.Equal(0L, camera.Parameters[2]);
            Assert.Null(camera.Name);
        }

        [Fact]
        public void TemplatesAreBuiltForReadOnlyDatesAndTypesReferringBackToThemselves()
        {
            // Scene's Date is a read-only DateTime, and its Recording lists Scenes again.
            var scene = new Scene(Guid.NewGuid(), null, "Take", DateTime.Now, TimeSpan.Zero);
            // Same id and date, differing only in Note, so exactly one change is expected.
            var edited = new Scene(scene.SceneId, null, "Take", scene.Date, TimeSpan.Zero) { Note = "Changed" };
            // Building this template has to terminate despite Scene and Recording referring to
            // each other.
            var template = new ObjectDifferenceBuilder().BuildObjectDifferenceTempate(typeof(Scene));
            Assert.Single(template.BuildDifference(scene, edited).Changes);
        }

        /// <summary>
        /// Builds an RmtEventAggregator while a plain SynchronizationContext is current, whatever
        /// context the test thread has, possibly none. The finally block puts the previous one back
        /// even if the constructor throws.
        /// </summary>
        internal static RmtEventAggregator NewRmtEventAggregator()
        {
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            try
            {
                return new RmtEventAggregator();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }
    }

    internal static class TaskTimeout
    {
        /// <summary>
        /// Waits through the non-generic overload, then awaits the already finished task again to
        /// return its result.
        /// </summary>
        public static async Task<T> WithTimeout<T>(this Task<T> task, int milliseconds = 10000)
        {
            await ((Task)task).WithTimeout(milliseconds);
            return await task;
        }

        public static async Task WithTimeout(this Task task, int milliseconds = 10000)
        {
            // WhenAny completes with whichever finishes first; if the delay wins, the task is left
            // running and a TimeoutException is thrown.
            if (await Task.WhenAny(task, Task.Delay(milliseconds)) != task)
                throw new TimeoutException();
            // Rethrows the task's own exception or cancellation, which WhenAny does not.
            await task;
        }
    }
}
