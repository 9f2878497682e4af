/*
 * Reports a failed remote-control request by showing an error dialog with its message, details and
 * an Ok button through the injected DialogService, keeping no other state.
 */
using Prirorio.Model;

namespace Prirorio.Services.RemoteControl
{
    class DialogServiceReporter : IRmtRequestReporter
    {
        private readonly DialogService _dialogService;

        public DialogServiceReporter(DialogService dialogService)
        {
            _dialogService = dialogService;
        }

        public void Report(string message, string details)
        {
            _dialogService.ShowErrorDialog(message, details, "Ok", DialogType.NotDecided);
        }
    }
}
