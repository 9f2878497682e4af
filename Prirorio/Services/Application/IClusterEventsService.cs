using System;
using System.Threading.Tasks;

namespace Prirorio.Services.Application
{
    /// <summary>
    /// Callbacks run in ascending priority each time a session is configured (configuration) and
    /// once the cluster is ready for work (initialization).
    /// </summary>
    public interface IClusterEventsService
    {
        void SubscribeForClusterInitialization(Func<ICommunicationSession, Task> callback, int priority);
        void SubscribeForClusterConfiguration(Func<ICommunicationSession, Task> callback, int priority);
    }
}
