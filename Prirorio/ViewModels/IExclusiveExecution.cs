/*
 * Contract for enabled and processing flags, which can be set, plus a read-only
 * long-running-pending flag, all with change notification.
 */
using System.ComponentModel;

namespace Prirorio.ViewModels
{
    public interface IExclusiveExecution : INotifyPropertyChanged
    {
        bool IsEnabled { get; set; }
        bool IsLongRunningOperationPending { get; }
        bool IsProcessing { get; set; }
    }
}
