/*
 * Checks MainVm's tab switching and the cluster selection dialog. The first test builds MainVm
 * under a plain SynchronizationContext, then drives it directly and through remote
 * SwitchTabRequest queries that reach it over the shared RmtEventAggregator. A switch fails until
 * LoadTabs has built the tabs from a session container. The second test runs ClusterDiscovery
 * against the shared cluster on loopback, once with a dialog closed by an explicit choice and once
 * with one that closes by itself.
 */
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Prirorio.Model;
using Prirorio.Network;
using Prirorio.Services;
using Prirorio.Services.RemoteControl;
using Prirorio.Services.RemoteControl.Requests;
using Prirorio.ViewModels;
using Prirorio.ViewModels.MediaManagementTab;
using Prirorio.ViewModels.RecordingTab;
using Prirorio.ViewModels.SystemTab;
using Prism.Events;
using Unity;
using Xunit;

namespace Prirorio.Tests
{
    public class MainVmTests
    {
        [Fact]
        public async Task TabsComeFromTheSessionAndSwitchOnRequest()
        {
            var configuration = new Configuration { Pages = { typeof(RecordingVm), typeof(MediaManagementVm), typeof(SystemVm) } };
            // Built as on the UI thread; posts go to the thread pool.
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            var aggregator = new EventAggregator();
            var rmt = new RmtEventAggregator();
            var mainVm = new MainVm(configuration, aggregator, new RmtRequestSubscriber(rmt));
            // The test's own context is restored at once, so only MainVm keeps the plain one.
            SynchronizationContext.SetSynchronizationContext(context);
            Task<RmtSimpleResponse<SwitchTabResult>> SwitchTo(SwitchTabType tab) =>
                new RmtQueryService(rmt).Query<SwitchTabRequest, RmtSimpleResponse<SwitchTabResult>>(new SwitchTabRequest { TabType = tab }, 5000);

            // Before LoadTabs there are no tabs, so the query is answered with an error that names
            // the missing tab.
            Assert.Equal("No System tab", (await SwitchTo(SwitchTabType.System)).Error.Message);

            var session = new UnityContainer();
            // GetUninitializedObject makes each page without running its constructor, so the tabs
            // need none of their services; the next assert checks that Tabs follows the
            // configuration's order.
            foreach (var page in configuration.Pages)
                session.RegisterInstance(page, FormatterServices.GetUninitializedObject(page));
            mainVm.LoadTabs(session);
            Assert.Equal(configuration.Pages, mainVm.Tabs.Select(x => x.GetType()));
            Assert.IsType<RecordingVm>(mainVm.SelectedTab);
            var changes = new Events<string>();
            mainVm.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);
            // The handler is attached after LoadTabs, so starting at 0 skips no SelectedTab change
            // caused by loading.
            var at = 0;
            mainVm.SelectTabByType(typeof(MediaManagementVm));
            changes.WaitFor(x => x == nameof(MainVm.SelectedTab), ref at);
            Assert.IsType<MediaManagementVm>(mainVm.SelectedTab);

            var reply = await SwitchTo(SwitchTabType.System);
            // A successful switch carries Ok and no error, and SelectedTab has already changed
            // when the reply arrives.
            Assert.Equal((SwitchTabResult.Ok, null), (reply.Data, reply.Error));
            Assert.IsType<SystemVm>(mainVm.SelectedTab);
        }
    }

    [Collection("Cluster")]
    public class ClusterSelectionTests
    {
        [Fact]
        public async Task TheDialogListsTheStandInAndClosesWithTheChosenCluster()
        {
            var discovery = new ClusterDiscovery();
            var found = new Events<ClusterInfo>();
            // Built and started off the test's synchronization context, so that clusters are listed at once.
            var choose = await Task.Run(() => new ClusterConnectionDialogVm(discovery, true, false));
            var auto = await Task.Run(() => new ClusterConnectionDialogVm(discovery, false, true));
            // Takes only the first new item of each collection change.
            choose.Clusters.CollectionChanged += (sender, e) => found.Add((ClusterInfo)e.NewItems[0]);
            try
            {
                // Closed subscribes before Initialize, so a close during initialization is not
                // missed.
                var chosen = Closed(choose);
                await Task.Run(choose.Initialize);
                var at = 0;
                var cluster = found.WaitFor(x => x.Name == "TestCluster", ref at);
                choose.CloseCommand.Execute(cluster);
                Assert.Same(cluster, await chosen);
                choose.Dispose();
                // Discovery is stopped between the two dialogs, and again in finally, so a failed
                // assert does not leave it running.
                await discovery.Stop();

                var connected = Closed(auto);
                await Task.Run(auto.Initialize);
                Assert.Equal("TestCluster", ((ClusterInfo)await connected.WithTimeout()).Name);
            }
            finally
            {
                await discovery.Stop();
            }
        }

        /// <summary>
        /// Turns the dialog's Closed event into a task carrying the close result; TrySetResult
        /// ignores any later close.
        /// </summary>
        private static Task<object> Closed(IDialogVm dialog)
        {
            var closed = new TaskCompletionSource<object>();
            dialog.Closed += (sender, result) => closed.TrySetResult(result);
            return closed.Task;
        }
    }
}
