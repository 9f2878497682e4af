/*
 * Keeps at most one long-running cluster task in a single slot and drives it from cluster status
 * events. On each status event while tracking is on, the task's state is checked, and only a
 * changed state is passed on to start, abort or completion handling. A container wraps each task,
 * remembers its last seen state and exposes a completion task that finishes when the task reports
 * Completed. Callers either start a task with StartLongRunningTask or adopt a running one with
 * TryTrackLongRunningTask, and completion clears the slot. The same status events release stored
 * StateAwaiter instances, and cluster errors that are not only warnings are forwarded to the
 * current task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prirorio.Events;
using Prirorio.Model;
using Prism.Events;

namespace Prirorio.Services
{
    /// <summary>
    /// Subscribes to status and error events in the constructor; Dispose detaches only the error
    /// handler.
    /// </summary>
    public class LongRunningTaskManager : IDisposable
    {
        private readonly IMachineRepository _machineRepository;
        private readonly IClusterCommunicator _clusterCommunicator;

        /// <summary>
        /// Pairs one task with the communicator used to open sessions for stopping it.
        /// </summary>
        private class LongRunningTaskContainer : ILongRunningTaskContainer
        {
            private readonly ILongRunningTask _longRunningTask;
            private readonly IClusterCommunicator _communicator;
            /// <summary>
            /// Makes the compare-and-record of _prevState in Check a single step.
            /// </summary>
            private readonly object _sync = new object();
            /// <summary>
            /// Resolved by ProcessStateChange on Completed; the manager's waits and its busy test
            /// in InstallLongRunningTask both read this task.
            /// </summary>
            private readonly TaskCompletionSource<object> _completionSource = new TaskCompletionSource<object>();
            /// <summary>
            /// Starts at None, so the first Check that sees any other state reports it.
            /// </summary>
            private LongRunningTaskState _prevState;

            public ILongRunningTask LongRunningTask => _longRunningTask;
            /// <summary>
            /// The runtime type's full name, used in the "already running" messages.
            /// </summary>
            public string Name => _longRunningTask.GetType().ToString();

            public LongRunningTaskContainer(ILongRunningTask longRunningTask, IClusterCommunicator communicator)
            {
                _longRunningTask = longRunningTask;
                _communicator = communicator;
                _prevState = LongRunningTaskState.None;
            }

            public bool IsTaskOfType(Type taskType)
            {
                // Exact type match: an instance of a derived type does not match.
                return _longRunningTask.GetType() == taskType;
            }

            public void OnError(ClusterError error)
            {
                _longRunningTask.OnError(error);
            }

            /// <summary>
            /// Returns the task's state only when it differs from the last one seen, otherwise
            /// null, so repeated status events with an unchanged state cause no processing.
            /// Example: successive states None, Started, Started, Completed return null, Started,
            /// null, Completed.
            /// </summary>
            public LongRunningTaskState? Check(IMachinesCollection machines)
            {
                lock (_sync)
                {
                    LongRunningTaskState state = _longRunningTask.Check(machines);
                    if (_prevState != state)
                    {
                        _prevState = state;
                        return state;
                    }

                    return null;
                }
            }

            /// <summary>
            /// Completed, AbortRequested and Started are tested in that order, so a value with
            /// several flags is handled only by the first match. Returns true only for Completed,
            /// which tells the manager to drop this container.
            /// </summary>
            public async Task<bool> ProcessStateChange(LongRunningTaskState state, IMachinesCollection machines)
            {
                if (state.HasFlag(LongRunningTaskState.Completed))
                {
                    try
                    {
                        // A failing Stopped is swallowed and the finally block still resolves the
                        // completion source, so waiters are released either way.
                        await _longRunningTask.Stopped(machines);
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                    finally
                    {
                        _completionSource.SetResult(null);
                    }

                    return true;
                }
                else if (state.HasFlag(LongRunningTaskState.AbortRequested))
                {
                    await Abort();
                }
                else if (state.HasFlag(LongRunningTaskState.Started))
                {
                    _longRunningTask.Started();
                }

                return false;
            }

            public Task WaitForCompletion()
            {
                return _completionSource.Task;
            }

            /// <summary>
            /// Asks the task to stop with Completed on a fresh session; the container completes
            /// later, when Check reports Completed.
            /// </summary>
            public async Task Stop()
            {
                using (var connection = await _communicator.Communicate())
                {
                    await _longRunningTask.Stop(connection, LongRunningTaskState.Completed);
                }
            }

            /// <summary>
            /// If starting throws, the task is told to stop with AbortRequested and Failed on the
            /// same session, and then the exception is rethrown to StartLongRunningTask.
            /// </summary>
            public async Task Start(ICommunicationSession connection)
            {
                try
                {
                    await _longRunningTask.Start(connection);
                }
                catch
                {
                    await _longRunningTask.Stop(connection, LongRunningTaskState.AbortRequested | LongRunningTaskState.Failed);
                    throw;
                }
            }

            /// <summary>
            /// Reached when the task itself reports AbortRequested; it opens its own session for
            /// the stop.
            /// </summary>
            private async Task Abort()
            {
                using (var connection = await _communicator.Communicate())
                {
                    await _longRunningTask.Stop(connection, LongRunningTaskState.AbortRequested);
                }
            }
        }

        /// <summary>
        /// Null when the slot is free; read and written under _sync.
        /// </summary>
        private LongRunningTaskContainer _longRunningTaskContainer;
        /// <summary>
        /// False between install and the end of Start, so status events do not check a task that is
        /// still starting.
        /// </summary>
        private bool _trackLongRunningTaskStatus;

        private readonly List<StateAwaiter> _stateAwaiters = new List<StateAwaiter>();
        /// <summary>
        /// Guards the slot, the tracking flag and the awaiter list.
        /// </summary>
        private readonly object _sync = new object();

        public LongRunningTaskManager(
            IMachineRepository machineRepository,
            IEventAggregator eventAggregator,
            IClusterCommunicator clusterCommunicator)
        {
            _machineRepository = machineRepository;
            _clusterCommunicator = clusterCommunicator;

            eventAggregator.GetEvent<ClusterStatusChangedEvent>().Subscribe(OnMachineStatusChanged);
            clusterCommunicator.AsyncError += ClusterCommunicatorOnAsyncError;
        }

        /// <summary>
        /// Installs the new task, then starts it; refused while another task runs.
        /// </summary>
        public async Task<ILongRunningTaskContainer> StartLongRunningTask(
            ILongRunningTask longRunningTask,
            ICommunicationSession communicationSession)
        {
            // The container is created and installed before Start awaits, so a second start in the
            // meantime finds the slot taken and is refused.
            var newTask = new LongRunningTaskContainer(longRunningTask, _clusterCommunicator);
            InstallLongRunningTask(newTask);
            try
            {
                await newTask.Start(communicationSession);
            }
            finally
            {
                // Runs even when starting throws, so tracking is re-enabled and the
                // first state of the installed container is processed.
                LongRunningTaskState? state;

                lock (_sync)
                {
                    _trackLongRunningTaskStatus = true;
                    state = _longRunningTaskContainer.Check(_machineRepository.Machines);
                }

                if (state != null)
                {
                    ProcessLongRunningTaskStateChange(newTask, state.Value);
                }
            }

            return newTask;
        }

        /// <summary>
        /// Returns true after creating and tracking a new container for the task. Returns false
        /// when a task of the exact same type already occupies the slot, and hands back that
        /// container. Any other occupant throws. Unlike InstallLongRunningTask, an occupant whose
        /// completion task is already done still counts here until completion processing clears the
        /// slot.
        /// </summary>
        public bool TryTrackLongRunningTask(ILongRunningTask longRunningTask, out ILongRunningTaskContainer container)
        {
            LongRunningTaskState? state;
            lock (_sync)
            {
                if (_longRunningTaskContainer != null)
                {
                    if (_longRunningTaskContainer.IsTaskOfType(longRunningTask.GetType()))
                    {
                        container = _longRunningTaskContainer;
                        return false;
                    }

                    throw new InvalidOperationException("Long running task " + _longRunningTaskContainer.Name +
                                                        " is already running");
                }

                // No Start is called here, so tracking is enabled at once and the first Check runs
                // under the same lock.
                container = _longRunningTaskContainer = new LongRunningTaskContainer(longRunningTask, _clusterCommunicator);
                _trackLongRunningTaskStatus = true;

                state = _longRunningTaskContainer.Check(_machineRepository.Machines);
            }

            // Processing runs outside the lock because it awaits and takes the lock again when it
            // clears the slot.
            if (state != null)
            {
                ProcessLongRunningTaskStateChange((LongRunningTaskContainer)container, state.Value);
            }

            return true;
        }

        /// <summary>
        /// Returns at once when the slot is empty. Otherwise the stop is requested outside the
        /// lock, because it awaits a session. The slot is cleared later by completion processing,
        /// not here.
        /// </summary>
        public async Task StopLongRunningTask()
        {
            LongRunningTaskContainer taskContainer;

            lock (_sync)
            {
                taskContainer = _longRunningTaskContainer;
                if (taskContainer == null)
                {
                    return;
                }
            }

            await taskContainer.Stop();
        }

        /// <summary>
        /// A timeout of 0 waits without limit. Any other value is passed to Task.Delay in
        /// milliseconds, and reaching it throws TimeoutException while the underlying wait keeps
        /// running.
        /// </summary>
        public async Task WaitForLongRunningTask(int timeout = 0)
        {
            if (timeout == 0)
            {
                await WaitForTrackedLongRunningTask();
            }
            else
            {
                var timeoutTask = Task.Delay(timeout);
                var task = WaitForTrackedLongRunningTask();

                var finished = await Task.WhenAny(task, timeoutTask);
                if (finished == timeoutTask)
                {
                    throw new TimeoutException();
                }
            }
        }

        /// <summary>
        /// Tests the predicate immediately. If every machine already matches, the awaiter is
        /// completed at once outside the lock; otherwise it waits for a later status event.
        /// </summary>
        public void AddStateAwaiter(StateAwaiter awaiter)
        {
            bool complete = false;
            lock (_sync)
            {
                if (awaiter.Check(_machineRepository.Machines))
                {
                    complete = true;
                }
                else
                {
                    // Stored awaiters leave the list when a status event completes them.
                    _stateAwaiters.Add(awaiter);
                }
            }

            if (complete)
            {
                awaiter.Complete();
            }
        }

        /// <summary>
        /// The container is captured under the lock, so processing targets the container that was
        /// checked even if the slot changes afterwards. Transitions are only consumed while
        /// tracking is on.
        /// </summary>
        private void OnMachineStatusChanged(ClusterStatusChangedEventArgs obj)
        {
            LongRunningTaskState? state = null;
            StateAwaiter[] awaiters;
            LongRunningTaskContainer container;

            lock (_sync)
            {
                container = _longRunningTaskContainer;
                if (container != null && _trackLongRunningTaskStatus)
                {
                    state = container.Check(_machineRepository.Machines);
                }

                // Predicates are evaluated under the lock, but Complete runs outside it so
                // continuations cannot run while the lock is held. Completed awaiters leave the
                // list.
                awaiters = _stateAwaiters.Where(x => x.Check(_machineRepository.Machines)).ToArray();
                // StateAwaiter does not override Equals, so Contains matches exactly the instances
                // just selected.
                _stateAwaiters.RemoveAll(awaiters.Contains);
            }

            if (state != null)
            {
                ProcessLongRunningTaskStateChange(container, state.Value);
            }

            foreach (StateAwaiter awaiter in awaiters)
            {
                awaiter.Complete();
            }
        }

        private void ClusterCommunicatorOnAsyncError(object sender, ClusterError e)
        {
            // Errors made only of warnings do not reach the task.
            if (e.OnlyWarnings)
            {
                return;
            }

            lock (_sync)
            {
                // OnError runs while the manager lock is held.
                _longRunningTaskContainer?.OnError(e);
            }
        }

        /// <summary>
        /// async void: exceptions from state processing are swallowed so they cannot reach the
        /// event thread. The container is the one whose state was checked.
        /// </summary>
        private async void ProcessLongRunningTaskStateChange(LongRunningTaskContainer container, LongRunningTaskState stateChange)
        {
            bool isTaskCompleted = false;

            try
            {
                isTaskCompleted = await container
                    .ProcessStateChange(stateChange, _machineRepository.Machines);
            }
            catch
            {
            }

            // If ProcessStateChange threw, isTaskCompleted stays false and the container keeps the
            // slot.
            if (isTaskCompleted)
            {
                lock (_sync)
                {
                    // Clearing the container frees the slot for the next StartLongRunningTask or
                    // TryTrackLongRunningTask, unless a new task has already been installed.
                    if (_longRunningTaskContainer == container)
                    {
                        _longRunningTaskContainer = null;
                    }
                }
            }
        }

        /// <summary>
        /// Swaps the new task in and disables tracking while the slot is free. While another task
        /// runs it is refused, not awaited: its caller holds the cluster session that stopping the
        /// running task needs.
        /// </summary>
        private void InstallLongRunningTask(LongRunningTaskContainer newTask)
        {
            lock (_sync)
            {
                // A container whose completion task is already done counts as free even before its
                // processing clears the slot. The later clearing then does nothing, because the
                // slot no longer holds the old container.
                if (_longRunningTaskContainer != null && !_longRunningTaskContainer.WaitForCompletion().IsCompleted)
                {
                    throw new InvalidOperationException("Long running task " + _longRunningTaskContainer.Name +
                                                        " is already running");
                }

                // Tracking stays off until the finally block in StartLongRunningTask turns it back
                // on.
                _trackLongRunningTaskStatus = false;
                _longRunningTaskContainer = newTask;
            }
        }

        /// <summary>
        /// Waits until no task is tracked or the tracked one has completed (it stays tracked while
        /// it runs, so it can complete).
        /// </summary>
        private async Task WaitForTrackedLongRunningTask()
        {
            // The loop re-reads the slot after each wait, because a new container may have been
            // installed while the previous one completed. Each pass either returns or waits on
            // whatever container is current.
            while (true)
            {
                LongRunningTaskContainer taskContainer;

                lock (_sync)
                {
                    taskContainer = _longRunningTaskContainer;

                    if (taskContainer == null || taskContainer.WaitForCompletion().IsCompleted)
                    {
                        return;
                    }
                }

                await taskContainer.WaitForCompletion();
            }
        }

        /// <summary>
        /// The ClusterStatusChangedEvent subscription made in the constructor is not removed here.
        /// </summary>
        public void Dispose()
        {
            _clusterCommunicator.AsyncError -= ClusterCommunicatorOnAsyncError;
        }
    }
}
