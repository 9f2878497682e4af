/*
 * Turns cluster errors reporting that all recorders failed fatally into modal error dialogs shown
 * one at a time. OnAsyncError builds one message per cluster error and queues it. Under the queue
 * lock, _isDisplayingErrors records whether a DisplayErrors loop is already draining the queue, so
 * later messages wait their turn instead of opening parallel dialogs. Dispose unsubscribes from
 * the communicator event subscribed in the constructor.
 */
using System.Linq;
using System.Text;
using Prirorio.Model;

namespace Prirorio.Services
{
	public class NotificationService : IInitializable, System.IDisposable
	{
		private class ErrorMessage
		{
			public readonly string Message;

			public ErrorMessage(string message)
			{
				Message = message;
			}
		}

		private readonly IClusterCommunicator _clusterCommunicator;
		private readonly DialogService _dialogService;
		private readonly System.Collections.Generic.Queue<ErrorMessage> _errorQueue = new System.Collections.Generic.Queue<ErrorMessage>();
		private bool _isDisplayingErrors;

		public NotificationService(IClusterCommunicator clusterCommunicator, DialogService dialogService)
		{
			_clusterCommunicator = clusterCommunicator;
			_dialogService = dialogService;

			clusterCommunicator.AsyncError += OnAsyncError;
		}

		private void OnAsyncError(object sender, ClusterError e)
		{
			// Only the all-recorders-fatal code is reported; a cluster error without it queues
			// nothing.
			var errors = e.MachineErrors.Where(x => x.Code == NCErrorCode.NCERR_ALL_RECORDERS_FATAL).ToArray();
			if (errors.Length > 0)
			{
				var builder = new StringBuilder();
				for (int i = 0; i < errors.Length; i++)
				{
					ErrorInfo errorInfo = errors[i];
					// The newline separates entries, giving e.g. "Recorder
					// Manager:\ntext1\nRecorder 2:\ntext2".
					if (builder.Length != 0)
					{
						builder.Append("\n");
					}

					// Machine id 0 is labelled as the recorder manager; other ids are shown by
					// number.
					if (errorInfo.MachineId.Id == 0)
					{
						builder.Append("Recorder Manager:\n");
					}
					else
					{
						builder.Append($"Recorder {errorInfo.MachineId.Id}:\n");
					}

					builder.Append(errorInfo.Text);
				}

				lock (_errorQueue)
				{
					_errorQueue.Enqueue(new ErrorMessage(builder.ToString()));
					if (!_isDisplayingErrors)
					{
						_isDisplayingErrors = true;
						// The async loop runs synchronously up to its first await, so the first
						// dequeue happens on this thread while the lock is still held; Monitor
						// locks are reentrant.
						DisplayErrors();
					}
				}
			}
		}

		private async void DisplayErrors()
		{
			while (true)
			{
				var message = default(ErrorMessage);
				lock (_errorQueue)
				{
					if (_errorQueue.Count > 0)
					{
						message = _errorQueue.Dequeue();
					}
					else
					{
						// The flag is cleared and the loop exits inside the lock, so an error
						// enqueued at the same moment sees false and starts a new loop.
						_isDisplayingErrors = false;
						break;
					}
				}

				// The dialog is awaited outside the lock, so new errors can be queued while it is
				// open.
				await _dialogService.ShowErrorDialogAsync(message.Message, string.Empty, "Ok", DialogType.Modal);
			}
		}

		public void Initialize()
		{
		}

		public void Dispose()
		{
			_clusterCommunicator.AsyncError -= OnAsyncError;
		}
	}
}
