using System;
using System.Threading.Tasks;
using Prirorio.Model;

namespace Prirorio.Services {

/// <summary>
/// Flags, so states can combine; New is zero and tests as no flag set.
/// </summary>
[Flags]
public enum LongRunningTaskState {
    New = 0x0,
    Running = 0x01,
    Stopped = 0x02,
    Abort = 0x04,
    /// <summary>
    /// A failure also completes the task.
    /// </summary>
    FailedToStart = Stopped | 0x08,
    None = New,
    Started = Running,
    Completed = Stopped,
    AbortRequested = Abort,
    Failed = FailedToStart,
    Operational = Started,
    Good = Started,
    Success = Started,
    Stopping = Completed,
    MoveIsStopable = Completed,
    NotStarted = Completed,
    StorageIsFull = AbortRequested,
    GeneralStorageIsFull = AbortRequested,
    RouteManagerHasError = AbortRequested
}

/// <summary>
/// A class representing a long running task that executes on a registration service
/// </summary>
public interface ILongRunningTask {
    /// <summary>
    /// Runs on the given session; Stop takes the state that explains why it stopped.
    /// </summary>
    Task Start(ICommunicationSession connection);
    Task Stop(ICommunicationSession connection, LongRunningTaskState reason);
    /// <summary>
    /// Checks the task's state against the current machines.
    /// </summary>
    LongRunningTaskState Check(IMachinesCollection machines);
    Task Stopped(IMachinesCollection localConfiguration);
    void Started();
    void OnError(ClusterError error);
}
}
