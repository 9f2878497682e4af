/*
 * Queues modal dialogs, decides which one the shell displays, and wraps the standard file and
 * folder pickers. ShowModal adds a Dialog to a shared list and republishes the top dialog through
 * ShowDialogEvent. It then waits until the dialog's view model raises Closed, removes the dialog
 * and republishes, so the next queued dialog is shown, or null when none remain. The top dialog is
 * the one with the highest priority, and among equal priorities the later entries win. Convenience
 * methods build a GenericDialogVm with preset buttons; their async void forms give the caller
 * nothing to await.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prirorio.Events;
using Prirorio.Model;

namespace Prirorio.Services
{
    public class DialogService
    {
        private readonly IEventAggregator _eventAggregator;
        
        /// <summary>
        /// Dialog chosen by the last Show call; null when the queue is empty.
        /// </summary>
        public IDialog CurrentDialog { get; private set; }

        class Dialog : IDialog
        {
            public int Priority { get; }
            public long Id { get; }
            public string ViewKey { get; }
            public IDialogVm ViewModel { get; }
            /// <summary>
            /// Completed with the value the view model passes when it raises Closed; ShowModal
            /// returns that value.
            /// </summary>
            public readonly TaskCompletionSource<object> WaitForDialogTask = new TaskCompletionSource<object>();

            public Dialog(long id, int priority, string view, IDialogVm viewModel)
            {
                Id = id;
                Priority = priority;
                ViewKey = view;
                ViewModel = viewModel;
                // Subscribing here ties the dialog's completion to the first Closed event of its
                // view model.
                viewModel.Closed += ViewModelOnClosed;
            }

            private void ViewModelOnClosed(object sender, object o)
            {
                // Unsubscribes so later Closed events are ignored; the first value becomes the
                // dialog's result.
                ViewModel.Closed -= ViewModelOnClosed;
                WaitForDialogTask.TrySetResult(o);
            }

            public bool AllowNavigation { get; set; }

            public bool AllowSystemNavigation { get; set; }

            public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Center;
            public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Center;
        }

        /// <summary>
        /// Pending dialogs, shown or waiting; every access locks the list itself.
        /// </summary>
        private readonly List<Dialog> _dialogQueue = new List<Dialog>();

        public DialogService(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        public class GenericDialogVm : IDialogVm
        {
            public List<DialogButton> Buttons { get; } = new List<DialogButton>();

            public GenericDialogVm(DialogType type, string message, string details)
            {
                Type = type;
                Details = details;
                Message = message;
                // Every button closes the dialog, and the command parameter becomes the dialog
                // result.
                ButtonClickedCommand = new DelegateCommand<object>(OnButtonClicked);
            }

            private void OnButtonClicked(object obj)
            {
                OnClosed(obj);
            }

            protected virtual void OnClosed(object e)
            {
                Closed?.Invoke(this, e);
            }
            public event EventHandler<object> Closed;
            public bool IsFullScreen => false;

            public string Message { get; }

            public string Details { get; }

            public DialogType Type { get; }

            public ICommand ButtonClickedCommand { get; }
        }

        public async void ShowErrorDialog(string message, string details, string okText, DialogType dialogType = DialogType.Error)
        {
            // Fire-and-forget: the caller cannot learn when the dialog is dismissed;
            // ShowErrorDialogAsync is the awaitable form.
            await ShowModal("GenericDialog", new GenericDialogVm(dialogType, message, details) { Buttons = { new DialogButton(okText) } }, 1);
        }

        public Task ShowErrorDialogAsync(string message, string details, string okText, DialogType dialogType = DialogType.Error)
        {
            return ShowModal("GenericDialog", new GenericDialogVm(dialogType, message, details) { Buttons = { new DialogButton(okText) } }, 1);
        }

        public async Task<bool> ShowConfirmation(string message, string details)
        {
            // The Yes and No buttons are built with true and false, and the closing value is cast
            // to bool.
            return (bool)await ShowModal("GenericDialog", new GenericDialogVm(DialogType.Question, message, details) { Buttons = { new DialogButton("Yes", true), new DialogButton("No", false) } }, 1);
        }

        public async void ShowNotification(string message, string details)
        {
            await ShowModal("GenericDialog", new GenericDialogVm(DialogType.Notification, message, details) { Buttons = { new DialogButton("Ok", true) } }, 1);
        }

        public async Task ShowNotificationAsync(string message, string details)
        {
            await ShowModal("GenericDialog", new GenericDialogVm(DialogType.Notification, message, details) { Buttons = { new DialogButton("Ok", true) } }, 1);
        }

        public async void Show(string viewKey, IDialogVm viewModel, int priority, bool allowSystemNavigation = false)
        {
            await ShowModal(viewKey, viewModel, priority, allowSystemNavigation);
        }

        long _id;
        public async Task<object> ShowModal(string viewKey, IDialogVm viewModel, int priority, bool allowSystemNavigation = false)
        {
            // Priority 0 is allowed; negative values throw before anything is queued.
            if (priority < 0)
                throw new ArgumentOutOfRangeException(nameof(priority));

            // Interlocked gives each dialog a unique, increasing id even when this is called from
            // several threads.
            var id = Interlocked.Increment(ref _id);

            // Full-screen view models are stretched over the area; the others are centred.
            var dialog = new Dialog(id, priority, viewKey, viewModel) { AllowSystemNavigation = allowSystemNavigation, HorizontalAlignment = viewModel.IsFullScreen ? HorizontalAlignment.Stretch : HorizontalAlignment.Center, VerticalAlignment = viewModel.IsFullScreen ? VerticalAlignment.Stretch : VerticalAlignment.Center };

            lock (_dialogQueue)
            {
                _dialogQueue.Add(dialog);
            }

            // Re-evaluated after adding, so the new dialog goes on top unless a higher-priority
            // one is already queued.
            Show();

            var result = await dialog.WaitForDialogTask.Task;

            lock (_dialogQueue)
            {
                _dialogQueue.Remove(dialog);
            }

            // After removal the next best dialog, or null, is published so the shell switches to
            // it.
            Show();

            return result;
        }

        private void Show()
        {
            long maxid = long.MinValue;
            int maxpriority = int.MinValue;

            Dialog selectedDialog = null;

            lock (_dialogQueue)
            {
                foreach (var d in _dialogQueue)
                {
                    // A higher priority takes over with maxid reset to -1, so the next entry of
                    // that priority always replaces it; after that, an entry wins only with a
                    // larger id. For A(priority 1, id 3), B(2, 4), C(2, 5): A is picked, B takes
                    // over, then C replaces B.
                    if (d.Priority > maxpriority)
                    {
                        maxpriority = d.Priority;
                        maxid = -1;
                        selectedDialog = d;
                    }
                    else if (d.Priority == maxpriority)
                    {
                        if (maxid < d.Id)
                        {
                            maxid = d.Id;
                            selectedDialog = d;
                        }
                    }
                }
            }

            CurrentDialog = selectedDialog;
            // Published even when null, which tells subscribers that no dialog remains.
            _eventAggregator.GetEvent<ShowDialogEvent>().Publish(selectedDialog);
        }

        public Stream OpenSaveFileDialog(string defaultName, string filter)
        {
            SaveFileDialog dialog = new SaveFileDialog()
            {
                Filter = filter,
                FileName = defaultName,
                OverwritePrompt = true
            };

            // ShowDialog returns a nullable bool; only true opens the file.
            if (dialog.ShowDialog() == true)
            {
                // The stream comes from the dialog for the chosen path, and the caller owns it; a
                // null return means the dialog was cancelled.
                return dialog.OpenFile();
            }

            return null;
        }

        public string OpenFileDialog(string defaultName, string filter)
        {
            var openFileDialog = new System.Windows.Forms.OpenFileDialog()
            {
                Filter = filter,
                FileName = defaultName
            };

            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                return openFileDialog.FileName;
            }

            return null;
        }

        public string OpenSelectFolderDialog(string defaultPath = null)
        {
            using (var selectFolderDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (defaultPath != null)
                {
                    selectFolderDialog.SelectedPath = defaultPath;
                }
                // Cancelling and a blank selected path both yield null.
                if (selectFolderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK &&
                    !string.IsNullOrWhiteSpace(selectFolderDialog.SelectedPath))
                {
                    return selectFolderDialog.SelectedPath;
                }
            }

            return null;
        }
    }
}
