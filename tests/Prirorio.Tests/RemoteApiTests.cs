using System;
using System.Collections;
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
        public readonly Configuration Configuration = new Configuration { RmtShortTimeout = 3000, RmtLongTimeout = 8000, Pages = { typeof(RecordingVm), typeof(MediaManagementVm) } };
        public readonly UnityContainer Container = new UnityContainer();
        public readonly HttpClient Http = new HttpClient();

        public RemoteProgram()
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Configuration.RmtUrl = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            Http.BaseAddress = new Uri(Configuration.RmtUrl);

            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            try
            {
                Container.RegisterInstance(Configuration);
                Container.RegisterInstance<IEventAggregator>(new EventAggregator());
                Container.RegisterInstance(new RmtEventAggregator());
                Container.RegisterInstance(Mock.Of<IClusterDiscovery>());
                Container.RegisterType<IClusterCommunicatorFactory, ClusterCommunicatorFactory>();
                // DialogService and KeyboardService need WPF, which Mono lacks: no dialog is shown here,
                // and the session start skips a KeyboardService the master holds.
                Container.RegisterInstance((DialogService)FormatterServices.GetUninitializedObject(typeof(DialogService)));
                Container.RegisterType<KeyboardService>();
                foreach (var type in new[] { typeof(MainVm), typeof(RmtQueryService), typeof(RemoteApiService), typeof(ApplicationService),
                             typeof(ConfigurationService), typeof(SecurityService), typeof(DeviceParametersService) })
                    Container.RegisterType(type, new ContainerControlledLifetimeManager());
                Container.RegisterType<IConfigurationService, ConfigurationService>();
                Container.RegisterType<IDeviceParametersService, DeviceParametersService>();
                Container.Resolve<RemoteApiService>().Initialize();
                App = Container.Resolve<ApplicationService>();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
            // Initialize's search ends in WPF's Application.Shutdown if nothing is found, which Mono
            // cannot load: the stand-in is taken as found and connected as Initialize does.
            typeof(ApplicationService).GetField("_currentCluster", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(App, ClusterFixture.Info);
            Connect();
        }

        public readonly ApplicationService App;

        /// <summary>A new session on a new connection, ready when this returns.</summary>
        public void Connect()
        {
            App.Restart().Wait();
            for (var i = 0; i < 100 && !App.IsReady; i++)
                Thread.Sleep(100);
        }

        public async Task<(HttpStatusCode Status, JToken Body)> Send(string path, string body = null)
        {
            var response = await (body == null ? Http.GetAsync(path) : Http.PostAsync(path, new StringContent(body, Encoding.UTF8)));
            var text = await response.Content.ReadAsStringAsync();
            return (response.StatusCode, response.IsSuccessStatusCode ? JToken.Parse(text) : null);
        }

        public void Dispose()
        {
            Container.Dispose();
            Http.Dispose();
        }
    }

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

        [Fact]
        public async Task StorageListAndStatusComeFromTheCluster()
        {
            foreach (var (type, location) in new[] { ("general_storage", MediaLocation.General), ("recording_storage", MediaLocation.Embedded) })
            {
                var media = await _cluster.Session.EnumerateMedia(location);
                var (code, list) = await _program.Send("api/storage/list?storageType=" + type);
                Assert.Equal(HttpStatusCode.OK, code);
                Assert.Equal(media.Scenes.Select(x => x.Recording.RecordingName).Distinct().OrderBy(x => x), list["response"]["recordings"].Select(x => (string)x["name"]).OrderBy(x => x));
            }

            // Listing read the free space of both storages.
            var status = (await _cluster.Session.QueryStatus()).StorageStatuses;
            var body = (await _program.Send("api/storage/status")).Body["response"];
            Assert.Equal(status.Single(x => x.Location == MediaLocation.Embedded).FreeSpace, (float)body["recording_storage_available"]);
            Assert.Equal(status.Single(x => x.Location == MediaLocation.General).FreeSpace, (float)body["general_storage_available"]);
        }

        [Fact]
        public async Task OtherPathsVerbsAndBodiesAreRefused()
        {
            var (code, body) = await _program.Send("api");
            Assert.Equal((HttpStatusCode.OK, @"{""error"":{""message"":""Internal Error""}}"), (code, body.ToString(Formatting.None)));
            Assert.Equal(HttpStatusCode.NotFound, (await _program.Send("api/storage/other")).Status);
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await _program.Send("api/recording/stop")).Status);
            Assert.Equal(HttpStatusCode.BadRequest, (await _program.Send("api/storage/delete_scene", @"{""scene_id"":")).Status);
            Assert.Equal(HttpStatusCode.BadRequest, (await _program.Send("api/storage/list?storageType=nowhere")).Status);
        }

        [Fact]
        public void EveryRequestHasOneHandlerAfterANewSession()
        {
            _program.Connect();
            var aggregator = _program.Container.Resolve<RmtEventAggregator>();
            Type[] types;
            try
            {
                types = typeof(RmtQueryService).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types; // Those needing WPF, which Mono lacks, are null.
            }
            var requests = types.Where(x => x?.BaseType is { IsGenericType: true } b && b.GetGenericTypeDefinition() == typeof(RmtRequestBase<>));
            Assert.All(requests, x =>
            {
                var handlers = typeof(RmtEventAggregator).GetMethod(nameof(RmtEventAggregator.EventForRequest)).MakeGenericMethod(x).Invoke(aggregator, null);
                Assert.Equal(1, ((ICollection)handlers.GetType().GetField("_subscriptions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(handlers)).Count);
            });
        }
    }
}
