/*
 * Carries out a move through the long-running task contract. Start asks the session to move the
 * scene, and Check derives the task state from the machine manager's status. Started and Stopped
 * bracket the run with progress tracking and with backup-state and storage events. The scene stays
 * null under the two-argument constructor, which MediaManager uses to track a task on cluster
 * initialization.
 */
namespace Prirorio.Services
{
    using System;
    using System.Threading.Tasks;
    using Annotations;
    using Events;
    using Model;
    using Prism.Events;

    public class MoveTask : ILongRunningTask
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IMachineRepository _machineRepository;
        private readonly Scene _scene;
        [CanBeNull]
        private IDisposable _progressTacker;

        public MoveTask(IEventAggregator eventAggregator, IMachineRepository machineRepository, [NotNull] Scene scene)
        {
            _eventAggregator = eventAggregator;
            _machineRepository = machineRepository;
            _scene = scene;
        }

        public MoveTask(IEventAggregator eventAggregator, IMachineRepository machineRepository)
        {
            _eventAggregator = eventAggregator;
            _machineRepository = machineRepository;
        }

        public async Task Start(ICommunicationSession connection)
        {
            await connection.StartMove(_scene);
        }

        /// <summary>
        /// StopBackup is sent only while the manager is Operational; the reason argument is not
        /// used.
        /// </summary>
        public async Task Stop(ICommunicationSession connection, LongRunningTaskState reason)
        {
            if (_machineRepository.Manager.Status.General == GeneralState.Operational)
            {
                await connection.StopBackup();
            }
        }

        /// <summary>
        /// Example: an Operational manager with full general storage gives Running |
        /// GeneralStorageIsFull, and a manager that is not operational with free storage gives
        /// Completed.
        /// </summary>
        public LongRunningTaskState Check(IMachinesCollection machines)
        {
            var state = _machineRepository.Manager.Status.General == GeneralState.Operational
                ? LongRunningTaskState.Running
                : LongRunningTaskState.Completed;
            if (_machineRepository.Manager.Status.Subsystem.GeneralStorageIsFull)
            {
                // A full general storage adds GeneralStorageIsFull to whichever base state
                // applies.
                state |= LongRunningTaskState.GeneralStorageIsFull;
            }
            return state;
        }

        /// <summary>
        /// Publishes StorageAffected for both General and Embedded with the same scene, which may
        /// be null.
        /// </summary>
        public Task Stopped(IMachinesCollection localConfiguration)
        {
            _progressTacker?.Dispose();
            _eventAggregator.GetEvent<BackupStateChangedEvent>().Publish(new BackupStateChangedEventEventArgs(false));
            _eventAggregator.GetEvent<StorageAffectedEvent>()
                .Publish(new StorageAffectedEventArgs(MediaLocation.General, _scene));
            _eventAggregator.GetEvent<StorageAffectedEvent>()
                .Publish(new StorageAffectedEventArgs(MediaLocation.Embedded, _scene));
            return Task.FromResult<object>(null);
        }

        public void Started()
        {
            _progressTacker = _machineRepository.TrackProgress(OperationCode.Move);
            _eventAggregator.GetEvent<BackupStateChangedEvent>().Publish(new BackupStateChangedEventEventArgs(true));
        }

        public void OnError(ClusterError error)
        {
        }
    }
}
