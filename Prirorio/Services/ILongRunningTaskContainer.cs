/*
 * Holds a long-running task and lets callers await its completion.
 */
namespace Prirorio.Services {
using System.Threading.Tasks;

public interface ILongRunningTaskContainer {
    ILongRunningTask LongRunningTask { get; }
    Task WaitForCompletion();
}
}
