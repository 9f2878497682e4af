/*
 * Builds the program's container the way the app does, with the remote HTTP API on a free loopback
 * port, and starts a session against the cluster that ClusterFixture runs. Every test in
 * RemoteApiTests shares one RemoteProgram and the "Cluster" collection's fixture. The tests drive
 * the API through Send and Post and then check the outcome against the cluster's own session. The
 * cluster's state carries over from test to test, so Record ends only when the cluster is idle
 * again, and tests that change a setting restore it.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Moq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prirorio.Model;
using Prirorio.Network;
using Prirorio.Services;
using Prirorio.Services.RemoteControl;
using Prirorio.Services.RemoteControl.Requests;
using Prirorio.Services.Settings;
using Prirorio.ViewModels;
using Prirorio.ViewModels.MediaManagementTab;
using Prirorio.ViewModels.RecordingTab;
using Prism.Events;
using Unity;
using Unity.Lifetime;
using Xunit;

namespace Prirorio.Tests
{
    /// <summary>
    /// The program's start as the Bootstrapper joins it, with the remote API on a free loopback port,
    /// connected to the stand-in.
    /// </summary>
    public sealed class RemoteProgram : IDisposable
    {
        /// <summary>
        /// Timeouts are in milliseconds. The session builds Pages in order, so WithoutWpf registers
        /// its MachineManager before RecordingVm and MediaManagementVm resolve one.
        /// </summary>
        public readonly Configuration Configuration = new Configuration { RmtShortTimeout = 3000, RmtLongTimeout = 8000, Pages = { typeof(WithoutWpf), typeof(RecordingVm), typeof(MediaManagementVm) } };
        public readonly UnityContainer Container = new UnityContainer();
        public readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// The container is filled on this thread through Invoke, and one test later keeps the
        /// thread busy with Post so that any step needing it has to wait.
        /// </summary>
        internal readonly UiThread Ui = new UiThread();

        /// <summary>
        /// The first page: MachineManager's dialog and user-activity services need WPF, which Mono
        /// lacks, so the session gets one without them before the tabs that use it.
        /// </summary>
        public class WithoutWpf
        {
            /// <summary>
            /// The instance is registered in the session container, so every later
            /// Resolve&lt;MachineManager&gt; in that session returns this object rather than
            /// building one.
            /// </summary>
            public WithoutWpf(IUnityContainer session) => session.RegisterInstance(new MachineManager(session.Resolve<IMachineRepository>(),
                session.Resolve<IClusterCommunicator>(), session.Resolve<IEventAggregator>(), null, session.Resolve<Configuration>(), session.Resolve<PreviewManager>(), null));
        }

        public RemoteProgram()
        {
            // Port 0 makes the OS pick a free port. The listener only reserves a number and is
            // stopped at once, which leaves the port free for the remote API to bind.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Configuration.RmtUrl = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            Http.BaseAddress = new Uri(Configuration.RmtUrl);

            App = Ui.Invoke(() =>
            {
                Container.RegisterInstance(Configuration);
                Container.RegisterInstance<IEventAggregator>(new EventAggregator());
                // A single instance, so RemoteApiService, the session's handlers and the tests all
                // resolve the same aggregator.
                Container.RegisterInstance(new RmtEventAggregator());
                Container.RegisterInstance(Mock.Of<IClusterDiscovery>());
                Container.RegisterType<IClusterCommunicatorFactory, ClusterCommunicatorFactory>();
                // DialogService and KeyboardService need WPF, which Mono lacks: no dialog is shown here,
                // and the session start skips a KeyboardService the master holds.
                Container.RegisterInstance((DialogService)FormatterServices.GetUninitializedObject(typeof(DialogService)));
                Container.RegisterType<KeyboardService>();
                // These lifetime managers make each type one instance per container, so the
                // RemoteApiService initialized below and the MainVm that tests resolve are the
                // ones the program uses.
                foreach (var type in new[] { typeof(MainVm), typeof(RmtQueryService), typeof(RemoteApiService), typeof(ApplicationService),
                             typeof(ConfigurationService), typeof(SecurityService) })
                    Container.RegisterType(type, new ContainerControlledLifetimeManager());
                Container.RegisterType<IConfigurationService, ConfigurationService>();
                Container.RegisterInstance(new DeviceParametersService(Configuration));
                Container.RegisterType<IDeviceParametersService, DeviceParametersService>();
                Container.Resolve<RemoteApiService>().Initialize();
                return Container.Resolve<ApplicationService>();
            });
            // Initialize's search ends in WPF's Application.Shutdown if nothing is found, which Mono
            // cannot load: the stand-in is taken as found and connected as Initialize does.
            typeof(ApplicationService).GetField("_currentCluster", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(App, ClusterFixture.Info);
            // The session can start only after _currentCluster has been set above.
            Connect();
        }

        public readonly ApplicationService App;

        /// <summary>A new session on a new connection, ready when this returns.</summary>
        public void Connect()
        {
            // Restart must finish within 10 s. IsReady is then polled up to 100 times at 100 ms
            // intervals, about 10 s more, and a timeout reports LastError.
            Assert.True(App.Restart().Wait(10000));
            for (var i = 0; i < 100 && !App.IsReady; i++)
                Thread.Sleep(100);
            if (!App.IsReady)
                throw new TimeoutException("Not ready: " + App.LastError);
        }

        public async Task<(HttpStatusCode Status, JToken Body)> Send(string path, string body = null)
        {
            // A null body means GET and any other string means POST as UTF-8 text. Post sends ""
            // when there is no body, so its calls are always POSTs.
            var response = await (body == null ? Http.GetAsync(path) : Http.PostAsync(path, new StringContent(body, Encoding.UTF8)));
            var text = await response.Content.ReadAsStringAsync();
            // Only a 2xx reply is parsed; for any other status Body is null. Tests that read error
            // messages therefore depend on those errors arriving with a success status.
            return (response.StatusCode, response.IsSuccessStatusCode ? JToken.Parse(text) : null);
        }

        public void Dispose()
        {
            Container.Dispose();
            Http.Dispose();
        }
    }

    /// <summary>
    /// Tests in the "Cluster" collection share ClusterFixture and xUnit runs them one at a time.
    /// IClassFixture builds one RemoteProgram before the first test and disposes it after the last.
    /// </summary>
    [Collection("Cluster")]
    public class RemoteApiTests : IClassFixture<RemoteProgram>
    {
        private readonly ClusterFixture _cluster;
        private readonly RemoteProgram _program;

        public RemoteApiTests(ClusterFixture cluster, RemoteProgram program)
        {
            _cluster = cluster;
            _program = program;
        }

        /// <summary>
        /// The reply's response, which must come with no error.
        /// </summary>
        private async Task<JToken> Post(string path, object body = null)
        {
            // Anonymous objects serialize with their property names as written, so the snake_case
            // names here become the JSON keys.
            var (code, reply) = await _program.Send(path, body == null ? "" : JsonConvert.SerializeObject(body));
            // A reply passes only with status 200 and no "error" property. On failure the message
            // shows both the code and the reply.
            Assert.True(code == HttpStatusCode.OK && reply["error"] == null, $"{code} {reply}");
            return reply["response"];
        }

        private static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
        {
            // Reads up to 200 times with a 50 ms pause after each miss, so it gives up after about
            // 10 s.
            for (var i = 0; i < 200; i++, await Task.Delay(50))
            {
                var value = await read();
                if (done(value))
                    return value;
            }
            throw new TimeoutException();
        }

        /// <summary>
        /// Reads the status straight from the cluster, not through the program.
        /// </summary>
        private Task<ClusterStatus> UntilIdle() => Until(() => _cluster.Session.QueryStatus(), ClusterFixture.IsIdle);

        /// <summary>
        /// The null-conditional reads let a reply without "response" or the flag count as not ready
        /// yet.
        /// </summary>
        private Task<JToken> ReadyForRecording() => Until(async () => (await _program.Send("api/status")).Body["response"], x => x?["ready_for_recording"]?.Value<bool>() == true);

        /// <summary>
        /// Devices are powered through the fixture's session, while naming, start and stop go
        /// through the API. Waiting for idle at the end leaves the next step a cluster that is no
        /// longer recording.
        /// </summary>
        private async Task Record(string recording, string scene)
        {
            await _cluster.Session.PowerOnDevices();
            Assert.Equal("ok", await Post("api/recording/set_name", new { recording_name = recording, scene_name = scene }));
            await ReadyForRecording();
            Assert.Equal("ok", await Post("api/recording/start"));
            // A list taken while it records does not hold the new scene yet.
            await _program.Send("api/storage/list");
            // The scene records for about 300 ms.
            await Task.Delay(300);
            Assert.Equal("ok", await Post("api/recording/stop"));
            await UntilIdle();
        }

        /// <summary>
        /// Scenes in embedded storage, read from the cluster directly so the check does not depend
        /// on the program's view.
        /// </summary>
        private async Task<Scene[]> StandInScenes() => (await _cluster.Session.EnumerateMedia(MediaLocation.Embedded)).Scenes;

        [Fact]
        public async Task StatusFollowsTheClusterAndWaitAnswersAChange()
        {
            await _cluster.Session.PowerOnDevices();
            var status = await ReadyForRecording();
            var state = (await UntilIdle()).ManagerStatus.General;
            // The expected state is the cluster's general state as an int, read once the cluster
            // is idle.
            Assert.Equal(new JObject { ["is_ready"] = true, ["state"] = (int)state, ["capture_devices_powered"] = true, ["general_storage_is_full"] = false,
                ["recording_storage_is_full"] = false, ["ready_for_recording"] = true }, status);

            // A posted status other than the current one is answered at once with the current one.
            var other = (JObject)status.DeepClone();
            // Changing one field makes the posted status differ from the current one.
            other["is_ready"] = false;
            Assert.Equal(status, await Post("api/status/wait?timeout=20000", other));
            // Posting the current status makes the request wait, here for up to 20000 ms. It
            // starts before the power-off so that it is already pending when the change comes.
            var changed = Post("api/status/wait?timeout=20000", status);
            await _cluster.Session.PowerOffDevices();
            Assert.False((bool)(await changed)["capture_devices_powered"]);
            // Devices are powered on again so later steps find them as before.
            await _cluster.Session.PowerOnDevices();

            // No request left a listener that would collect the status again.
            var aggregator = _program.Container.Resolve<RmtEventAggregator>();
            var queries = 0;
            // PublisherThread makes the counter run synchronously inside NotifyStatusChanged. The
            // token disposed at the end of the block removes the counter again.
            using (aggregator.EventForRequest<SystemStatusRequest>().Subscribe(x => Interlocked.Increment(ref queries), ThreadOption.PublisherThread, true))
            {
                aggregator.NotifyStatusChanged();
                await Task.Delay(300);
            }
            Assert.Equal(0, queries);
        }

        [Fact]
        public async Task RecordingIsNamedStartedAndStoppedAndCameraParametersSet()
        {
            await Record("Remote", "Take 1");
            Assert.Contains(await StandInScenes(), x => x.Recording.RecordingName == "Remote" && x.SceneName == "Take 1");
            var media = _program.Container.Resolve<MainVm>().Tabs.OfType<MediaManagementVm>().Single();
            // RecordingStorage is polled through Task.FromResult, because the tab takes a moment
            // to show the new scene.
            await Until(() => Task.FromResult(media.RecordingStorage), x => x.Any(r => r.Name == "Remote" && r.Scenes.Any(s => s.Scene.SceneName == "Take 1")));

            // "Camera 9" does not exist, so one entry succeeds and the other fails.
            var results = await Post("api/recording/set_parameter", new
            {
                parameters = new[] { ("Camera 1", "2.5"), ("Camera 9", "1") }.Select(x => new { camera_name = x.Item1, parameter_name = "Gain", parameter_value = x.Item2 })
            });
            // Results follow the request order, and only a failed entry carries an "error" field.
            Assert.Equal(@"{""results"":[{""camera_name"":""Camera 1"",""parameter_name"":""Gain""},{""camera_name"":""Camera 9"",""parameter_name"":""Gain"",""error"":""No such camera""}]}",
                results.ToString(Formatting.None));
        }

        [Fact]
        public async Task ScenesAndRecordingsAreDeletedByNameAndById()
        {
            await Record("Deleted A", "Take");
            await Record("Deleted B", "Take");
            var scene = new { recording_name = "Deleted A", scene_name = "Take", location = "recording_storage" };

            // A tab switch that times out while the UI thread is busy stops the command.
            var timeout = _program.Configuration.RmtLongTimeout;
            // The long timeout is cut to 300 ms while the UI thread sleeps 1000 ms. Post returns
            // at once, so the request arrives while that thread is busy.
            _program.Configuration.RmtLongTimeout = 300;
            _program.Ui.Post(_ => Thread.Sleep(1000), null);
            var refused = (await _program.Send("api/storage/delete_scene", JsonConvert.SerializeObject(scene))).Body;
            // The timeout is restored as soon as the reply is in, before anything is asserted.
            _program.Configuration.RmtLongTimeout = timeout;
            Assert.Equal(@"{""response"":""error"",""error"":{""message"":""Timeout""}}", refused.ToString(Formatting.None));
            // Invoke returns only after the queued sleep has run, so the UI thread is free for the
            // calls that follow.
            _program.Ui.Invoke(() => 0);
            // The refused command must have left the scene in place.
            Assert.Contains(await StandInScenes(), x => x.Recording.RecordingName == "Deleted A");

            await Post("api/storage/delete_scene", scene);
            // Deleting the same scene a second time fails with a message that names the scene and
            // the recording.
            Assert.Equal("Unable to find scene \"Take\" in recording \"Deleted A\"", (string)(await _program.Send("api/storage/delete_scene", JsonConvert.SerializeObject(scene))).Body["error"]["message"]);

            var list = (await _program.Send("api/storage/list")).Body["response"];
            // delete_recording takes an id, so the id is read from the list by the recording's
            // name.
            await Post("api/storage/delete_recording", new { recording_id = list["recordings"].Single(x => (string)x["name"] == "Deleted B")["id"], location = "recording_storage" });
            Assert.DoesNotContain(await StandInScenes(), x => x.Recording.RecordingName.StartsWith("Deleted"));
        }

        [Fact]
        public async Task StorageListAndStatusComeFromTheCluster()
        {
            // Each API storage name is paired with the MediaLocation that the cluster lists for
            // it.
            foreach (var (type, location) in new[] { ("general_storage", MediaLocation.General), ("recording_storage", MediaLocation.Embedded) })
            {
                var media = await _cluster.Session.EnumerateMedia(location);
                var (code, list) = await _program.Send("api/storage/list?storageType=" + type);
                Assert.Equal(HttpStatusCode.OK, code);
                // A recording with several scenes appears once in the API's list, so the cluster's
                // names are deduplicated and both sides are sorted.
                Assert.Equal(media.Scenes.Select(x => x.Recording.RecordingName).Distinct().OrderBy(x => x), list["response"]["recordings"].Select(x => (string)x["name"]).OrderBy(x => x));
            }

            // Listing read the free space of both storages.
            var status = (await _cluster.Session.QueryStatus()).StorageStatuses;
            var body = (await _program.Send("api/storage/status")).Body["response"];
            // The API returns the free space as a number that is cast to float to match FreeSpace.
            Assert.Equal(status.Single(x => x.Location == MediaLocation.Embedded).FreeSpace, (float)body["recording_storage_available"]);
            Assert.Equal(status.Single(x => x.Location == MediaLocation.General).FreeSpace, (float)body["general_storage_available"]);
        }

        [Fact]
        public async Task CopyAndExportStartAndStop()
        {
            await Record("Copied", "Take");
            // Each case gives the start and stop endpoints, the start body and the general state
            // the cluster must reach once started.
            foreach (var (start, stop, body, state) in new[]
            {
                ("start_copy", "stop_copy", (object)new { recording_name = "Copied", scene_name = "Take" }, GeneralState.Operational),
                ("start_export", "stop_export", new { recording_name = "Copied", scene_name = "Take", camera_name = "Camera 1", format = "png", export_path = ClusterFixture.TempDirectory() }, GeneralState.Export)
            })
            {
                // at is the number of statuses seen so far, so WaitFor looks only at statuses
                // after the start request.
                var at = _cluster.Statuses.Count;
                await Post("api/storage/" + start, body);
                _cluster.Statuses.WaitFor(x => x.ManagerStatus.General == state, ref at);
                await Post("api/storage/" + stop);
                // Each operation must end with the cluster idle before the next one starts.
                await UntilIdle();
            }
        }

        [Fact]
        public async Task GeneralStoragePathIsSet()
        {
            var path = await _cluster.Session.GetGeneralStoragePath();
            var directory = ClusterFixture.TempDirectory();
            await Post("api/storage/set_lts_path", new { path = directory });
            Assert.Equal(directory, await _cluster.Session.GetGeneralStoragePath());
            // The original path is put back so other tests find the cluster as before.
            await _cluster.Session.SetLtsStoragePath(path);
        }

        [Fact]
        public async Task OtherPathsVerbsAndBodiesAreRefused()
        {
            var (code, body) = await _program.Send("api");
            // The bare "api" path is answered with 200 and an error body, with "Internal Error" as
            // the message and null details.
            Assert.Equal((HttpStatusCode.OK, @"{""error"":{""message"":""Internal Error"",""details"":null}}"), (code, body.ToString(Formatting.None)));
            Assert.Equal(HttpStatusCode.NotFound, (await _program.Send("api/storage/other")).Status);
            // stop accepts only POST, so a GET is refused with 405.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await _program.Send("api/recording/stop")).Status);
            // A body cut off mid-JSON gets 400, and so does an unknown storageType.
            Assert.Equal(HttpStatusCode.BadRequest, (await _program.Send("api/storage/delete_scene", @"{""scene_id"":")).Status);
            Assert.Equal(HttpStatusCode.BadRequest, (await _program.Send("api/storage/list?storageType=nowhere")).Status);
        }

        [Fact]
        public void AnErrorWithAnEmptyMessageAndNoDetailsIsEmpty()
        {
            Assert.True(new RmtErrorInfo { Message = "" }.IsEmpty());
        }

        [Fact]
        public void EveryRequestHasOneHandlerAfterANewSession()
        {
            // A new session is started first, so any handler left from an earlier session would
            // show up as an extra subscription.
            _program.Connect();
            var aggregator = _program.Container.Resolve<RmtEventAggregator>();
            Type[] types;
            try
            {
                // GetTypes throws when some types cannot load, and e.Types then holds null for
                // each of them. The x?. below skips those nulls.
                types = typeof(RmtQueryService).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types; // Those needing WPF, which Mono lacks, are null.
            }
            // Only direct subclasses of RmtRequestBase<> are checked, not types that derive from
            // such a subclass.
            var requests = types.Where(x => x?.BaseType is { IsGenericType: true } b && b.GetGenericTypeDefinition() == typeof(RmtRequestBase<>));
            Assert.All(requests, x =>
            {
                // EventForRequest is generic, so it is called through reflection with each request
                // type.
                var handlers = typeof(RmtEventAggregator).GetMethod(nameof(RmtEventAggregator.EventForRequest)).MakeGenericMethod(x).Invoke(aggregator, null);
                // Reads the event's private _subscriptions list and requires exactly one handler
                // per request type.
                Assert.Equal(1, ((ICollection)handlers.GetType().GetField("_subscriptions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(handlers)).Count);
            });
        }
    }
}
