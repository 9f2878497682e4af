// Stand-in for the recording cluster: runs a manager and N recording machines on this machine
// until Ctrl+C or until the cluster is told to quit.
using System;
using System.Threading;

namespace Prirorio.ClusterStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            var machines = 2;
            var name = "TestCluster";
            for (var i = 0; i < args.Length; i += 2)
            {
                if (i + 1 < args.Length && args[i] == "--machines" && int.TryParse(args[i + 1], out machines) && machines > 0)
                    continue;
                if (i + 1 < args.Length && args[i] == "--name")
                    name = args[i + 1];
                else
                {
                    Console.Error.WriteLine("usage: ClusterStandIn.exe [--machines N] [--name CLUSTER]");
                    return 2;
                }
            }

            using (var cluster = new Cluster(name, machines))
            using (var quit = new ManualResetEventSlim())
            {
                cluster.Quit += (sender, e) => quit.Set();
                cluster.Start();
                quit.Wait();
            }
            return 0;
        }
    }
}
