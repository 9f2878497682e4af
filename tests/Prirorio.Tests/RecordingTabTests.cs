/*
 * Tests RecordingVm against the shared cluster, built from the services a session builds and
 * placed on a UiThread of its own, through remote requests and its settings editors. The
 * constructor creates all services in one Invoke, then runs the configuration subscriptions on
 * that thread and waits up to 10 s. Tests poll with Until and read values back from the cluster
 * with StandInValue. UiThread is a SynchronizationContext with one background thread and a queue:
 * it runs posts in order, and its Invoke hands back a value or an exception.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Moq;
using Prirorio.Events;
using Prirorio.Model;
using Prirorio.Services;
using Prirorio.Services.Application;
using Prirorio.Services.RemoteControl;
using Prirorio.Services.RemoteControl.Requests;
using Prirorio.ViewModels.RecordingTab;
using Prism.Events;
using Xunit;

namespace Prirorio.Tests
{
    /// <summary>
    /// The recording tab on a session of services built as the session container builds them,
    /// against the stand-in, with its handlers on a UI thread of its own.
    /// </summary>
    [Collection("Cluster")]
    public class RecordingTabTests : IDisposable
    {
        private readonly ClusterFixture _cluster;
        private readonly UiThread _ui = new UiThread();
        private readonly MachineRepository _repository;
        private readonly RmtQueryService _query;
        private readonly RecordingVm _vm;

        public RecordingTabTests(ClusterFixture cluster)
        {
            _cluster = cluster;
            var communicator = cluster.Communicator;
            var configuration = new Configuration();
            // Created off the UI thread and captured by the lambda, so the subscriptions gathered
            // while building are invoked below.
            var clusterEvents = new ClusterEventsService();
            (_repository, _query, _vm) = _ui.Invoke(() =>
            {
                var events = new EventAggregator();
                var rmt = new RmtEventAggregator();
                var repository = new MachineRepository(communicator, events, clusterEvents, Mock.Of<IConfigurationService>());
                var previews = new PreviewManager(communicator, events, repository, clusterEvents);
                var storage = new StorageManager(communicator, events, configuration, repository, clusterEvents, new RmtRequestSubscriber(rmt));
                var tasks = new LongRunningTaskManager(repository, events, communicator);
                // Every service shares the same events, rmt and clusterEvents instances, which is
                // how remote requests and cluster events reach the view model.
                var recording = new RecordingManager(communicator, repository, storage, events, previews, configuration, clusterEvents, tasks);
                // The dialog and user-activity services need WPF; these paths do not use them.
                var machines = new MachineManager(repository, communicator, events, null, configuration, previews, null);
                return (repository, new RmtQueryService(rmt), new RecordingVm(recording, previews, machines, repository, communicator, events,
                    clusterEvents, new DeviceParametersService(configuration), new RmtRequestSubscriber(rmt)));
            });
            // Runs on the UI thread so continuations come back there; Wait returns false after 10
            // s, and the assert fails.
            Assert.True(_ui.Invoke(() => clusterEvents.InvokeConfigurationSubsriptions(cluster.Session)).Wait(10000));
        }

        public void Dispose()
        {
            _ui.Invoke(() => { _vm.Dispose(); return 0; });
            // The repository is disposed after the view model, off the UI thread.
            _repository.Dispose();
        }

        private static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

        private static async Task Until(Func<Task<bool>> condition)
        {
            // Tests the condition up to 101 times, 100 ms apart, about 10 s in all, before
            // TimeoutException.
            for (var i = 0; !await condition(); i++)
            {
                if (i == 100)
                    throw new TimeoutException();
                await Task.Delay(100);
            }
        }

        private Task<RmtSimpleResponse<ChangeRecordingStateResult>> Query<TRequest>(TRequest request)
            where TRequest : RmtRequestBase<RmtSimpleResponse<ChangeRecordingStateResult>>, new()
        {
            return _query.Query<TRequest, RmtSimpleResponse<ChangeRecordingStateResult>>(request, 10000);
        }

        private async Task<object> StandInValue(Camera camera, int id)
        {
            // Loads the Camera settings from the cluster and returns parameter id for this camera;
            // Single throws unless exactly one entry matches.
            return (await _cluster.Session.LoadDeviceSettings(typeof(Camera), _repository)).Single(x => x.DeviceId == camera.Id).Parameters[id];
        }

        private async Task SetPower(bool on)
        {
            await (on ? _cluster.Session.PowerOnDevices() : _cluster.Session.PowerOffDevices());
            await Until(() => _vm.IsReadyForRecording == on);
        }

        [Fact]
        public async Task RemoteRequestsRecordOnceNamedAndReadyAndReportTheState()
        {
            // Start is refused first for the missing recording name, then, once a name is set, for
            // the missing scene name.
            Assert.Equal(ChangeRecordingStateResult.RecordingNameNotSet, (await Query(new StartRecordingRequest())).Data);
            await Query(new SetRecordingNameRequest { RecordingName = "Remote" });
            Assert.Equal(ChangeRecordingStateResult.SceneNameNotSet, (await Query(new StartRecordingRequest())).Data);
            Assert.Equal(ChangeRecordingStateResult.Ok, (await Query(new SetRecordingNameRequest { RecordingName = "Remote", SceneName = "Take" })).Data);

            await SetPower(false);
            var refused = await Query(new StartRecordingRequest());
            // With the devices off, start fails with Error and a message.
            Assert.Equal((ChangeRecordingStateResult.Error, "Failed to start recording"), (refused.Data, refused.Error.Message));
            await SetPower(true);

            var started = await Query(new StartRecordingRequest());
            Assert.Equal((ChangeRecordingStateResult.Ok, null), (started.Data, started.Error));
            Assert.Equal(ChangeRecordingStateResult.Recoding, (await Query(new GetRecordingStatusRequest())).Data);
            // The previews go on while it records.
            var frames = 0;
            _vm.Cameras[0].Stream.FrameReceived += (sender, frame) => frames++;
            await Until(() => frames >= 3);
            Assert.Equal(ChangeRecordingStateResult.Ok, (await Query(new StopRecordingRequest())).Data);
            // Stop returns at once and the status turns NotRecording later, so it is polled.
            await Until(async () => (await Query(new GetRecordingStatusRequest())).Data == ChangeRecordingStateResult.NotRecording);
            // Stopping again while idle reports NotRecording.
            Assert.Equal(ChangeRecordingStateResult.NotRecording, (await Query(new StopRecordingRequest())).Data);
            await Until(() => _vm.IsReadyForRecording);
            Assert.Contains((await _cluster.Session.EnumerateMedia(MediaLocation.Embedded)).Scenes, x => x.SceneName == "Take" && x.Recording.RecordingName == "Remote");
        }

        [Fact]
        public async Task ARemoteRequestSetsACameraParameterByNameAndRefusesABadValue()
        {
            var result = await _query.Query<SetCameraParametersRequest, RmtSimpleResponse<ChangeCameraParametersResult>>(new SetCameraParametersRequest
            {
                Parameters = new[]
                {
                    new CameraParameterData { CameraName = "Camera 1", ParameterName = "Gain", ParameterValue = "2.5" },
                    new CameraParameterData { CameraName = "Camera 1", ParameterName = "Gain", ParameterValue = "loud" }
                }
            }, 10000);
            // Results follow request order: the first value is accepted with no error, and the
            // second is refused as invalid.
            Assert.Equal(new[] { null, "Invalid value" }, result.Data.Results.Select(x => x.Error));
            var camera = _repository.GetDevices<Camera>().Single(x => x.Name == "Camera 1");
            // The accepted 2.5 is read back from the cluster itself.
            Assert.Equal(2.5, await StandInValue(camera, 5));
            await _cluster.Session.ExecuteAction(camera, 7, 0L, _repository);
        }

        [Fact]
        public async Task AParameterEditedInTheSettingsReachesTheStandInAndAnActionResetsIt()
        {
            var camera = _vm.SelectedCamera.Camera;
            var exposure = _vm.Settings.Settings.Single(x => x.Definition.Title == "Exposure, µs");
            // As an editor hands it over: text.
            _ui.Invoke(() => exposure.Value = "20000");
            // The text "20000" arrives as a long, first in the camera's parameters and then on the
            // cluster.
            await Until(() => Equals(camera.Parameters[4], 20000L));
            Assert.Equal(20000L, await StandInValue(camera, 4));
            // The frame rate waits on the cluster until it is applied.
            _ui.Invoke(() => _vm.Settings.Settings.Single(x => x.Definition.Title == "Frame rate").Value = "50");
            // The text "50" becomes the double 50.0.
            await Until(() => Equals(camera.Parameters[3], 50.0));
            Assert.Equal(50.0, await StandInValue(camera, 3));

            _ui.Invoke(() => { _vm.Settings.Settings.Single(x => x.Definition is ButtonDeviceParameterDefinition).ExecuteCommand.Execute(null); return 0; });
            // After the button, exposure is back to 10000 in the editor and on the cluster.
            await Until(() => Equals(exposure.Value, 10000L));
            Assert.Equal(10000L, await StandInValue(camera, 4));
        }

        [Fact]
        public async Task PreviewFramesReachTheStreamOfTheirCameraOnTheUiThreadAndAreReleasedWhenReplaced()
        {
            await SetPower(true);
            var preview = _vm.Cameras[1];
            var frames = new Events<DeviceDataFrame>();
            // A frame delivered off the UI thread is recorded as null, which fails the checks
            // below.
            preview.Stream.FrameReceived += (sender, frame) => frames.Add(Thread.CurrentThread == _ui.Thread ? frame : null);
            var at = 0;
            // Waits for three frames in turn, each search starting after the previous one.
            var received = Enumerable.Range(0, 3).Select(x => frames.WaitFor(f => true, ref at)).ToArray();
            Assert.All(received, x => Assert.Equal(preview.Camera.Id, x.DeviceId));
            // By the time three frames have arrived, the first has lost its last reference, so it
            // refuses a new one.
            Assert.False(received[0].FrameData.TryAddReference());
            await Until(() => preview.Camera.IsStreaming);
            // Disposing the preview on the UI thread ends the camera's streaming.
            _ui.Invoke(() => { preview.Dispose(); return 0; });
            await Until(() => !preview.Camera.IsStreaming);
        }
    }

    /// <summary>
    /// A UI thread: what is posted runs there, one at a time, in order. It stays for late posts of
    /// what the test started.
    /// </summary>
    internal sealed class UiThread : SynchronizationContext
    {
        /// <summary>
        /// Drained by a single thread, so posts run one at a time in posting order.
        /// </summary>
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        public Thread Thread { get; }

        public UiThread()
        {
            // Installs this context on its thread, so awaits inside posted work resume there.
            Thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var action in _queue.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true };
            // A background thread never keeps the process alive, and the queue is never completed,
            // so the thread runs for the whole test run.
            Thread.Start();
        }

        public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

        /// <summary>
        /// Copies are this same instance, so they post to the same thread.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;

        public T Invoke<T>(Func<T> function)
        {
            var result = new TaskCompletionSource<T>();
            Post(_ =>
            {
                try
                {
                    // The exception goes to the task, so the UI thread keeps running.
                    result.SetResult(function());
                }
                catch (Exception e)
                {
                    result.SetException(e);
                }
            }, null);
            // Waits up to 10 s; a failure surfaces as AggregateException, and a call made on the
            // UI thread itself would wait on its own queue until it times out.
            return result.Task.Wait(10000) ? result.Task.Result : throw new TimeoutException();
        }
    }
}
