/*
 * Backs the main window. It fills the tab list by resolving each configured page type from a
 * container, and tracks the selected tab, the dialog shown over the tabs, and the system's
 * readiness and error. The dialog and status arrive as aggregator events delivered on the UI
 * thread. A remote switch-tab request selects a tab by mapping its kind to a view model type.
 * Every setter raises PropertyChanged so bindings follow.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Prirorio.Events;
using Prirorio.Model;
using Prirorio.Services;
using Prirorio.Services.RemoteControl;
using Prirorio.Services.RemoteControl.Requests;
using Prism.Events;
using Unity;

namespace Prirorio.ViewModels
{
    /// <summary>
    /// The main window: one tab view model per configured page, built anew for every session, the
    /// dialog shown over the tabs and the system state.
    /// </summary>
    public class MainVm : INotifyPropertyChanged
    {
        private readonly Configuration _configuration;
        /// <summary>
        /// Captured when the view model is built, so SelectTabByType can set the selection on the
        /// building thread whichever thread calls it.
        /// </summary>
        private readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current;
        private object _selectedTab;
        private IDialog _currentDialog;
        private bool _isReady;
        private string _error;

        public ObservableCollection<object> Tabs { get; } = new ObservableCollection<object>();

        public object SelectedTab
        {
            get => _selectedTab;
            set
            {
                _selectedTab = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Null when no dialog is shown.
        /// </summary>
        public IDialog CurrentDialog
        {
            get => _currentDialog;
            private set
            {
                _currentDialog = value;
                OnPropertyChanged();
            }
        }

        public bool IsReady
        {
            get => _isReady;
            private set
            {
                _isReady = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The last error's message; null when there is none.
        /// </summary>
        public string Error
        {
            get => _error;
            private set
            {
                _error = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public MainVm(Configuration configuration, IEventAggregator eventAggregator, RmtRequestSubscriber rmtRequestSubscriber)
        {
            _configuration = configuration;
            // UIThread delivery lets the handlers set bound properties directly.
            eventAggregator.GetEvent<ShowDialogEvent>().Subscribe(OnShowDialog, ThreadOption.UIThread);
            eventAggregator.GetEvent<SystemStatusChangedEvent>().Subscribe(OnSystemStatusChanged, ThreadOption.UIThread);
            // SwitchTab runs synchronously; Task.FromResult wraps its result in the task the
            // request subscriber expects.
            rmtRequestSubscriber.RegisterRequest<SwitchTabRequest, SwitchTabResult>((request, reporter) => Task.FromResult(SwitchTab(request.TabType, reporter)));
        }

        /// <summary>
        /// Runs on the UI thread; the tabs of the previous session are dropped.
        /// </summary>
        public void LoadTabs(IUnityContainer appContainer)
        {
            Tabs.Clear();
            // Each configured page is a type resolved from the given container, so every tab gets
            // its dependencies from it. The first tab is then selected, or null when no pages are
            // configured.
            foreach (var page in _configuration.Pages)
                Tabs.Add(appContainer.Resolve(page));
            SelectedTab = Tabs.FirstOrDefault();
        }

        public void SelectTabByType(Type tabType)
        {
            // The type must match exactly, so a subclass does not match. When no tab matches, the
            // current selection is kept.
            _synchronizationContext.Post(_ => SelectedTab = Tabs.FirstOrDefault(x => x.GetType() == tabType) ?? SelectedTab, null);
        }

        private void OnShowDialog(IDialog dialog)
        {
            CurrentDialog = dialog;
        }

        private void OnSystemStatusChanged(SystemStatusChangedEventArgs status)
        {
            IsReady = status.IsReady;
            // A status without an error clears the message.
            Error = status.Error?.Message;
        }

        /// <summary>
        /// Remote requests run on the UI thread; a dialog that does not allow system navigation
        /// keeps the tab.
        /// </summary>
        private SwitchTabResult SwitchTab(SwitchTabType tabType, IRmtRequestReporter reporter)
        {
            // Any kind other than Recording or MediaManager maps to the system tab.
            var type = tabType == SwitchTabType.Recording ? typeof(RecordingTab.RecordingVm)
                : tabType == SwitchTabType.MediaManager ? typeof(MediaManagementTab.MediaManagementVm)
                : typeof(SystemTab.SystemVm);
            var tab = Tabs.FirstOrDefault(x => x.GetType() == type);
            // Because && binds tighter than ||, the switch fails when the tab is missing, or when
            // a dialog is shown that forbids system navigation. With no dialog shown, only a
            // missing tab fails it.
            if (tab == null || CurrentDialog != null && !CurrentDialog.AllowSystemNavigation)
            {
                reporter.Report(tab == null ? "No " + tabType + " tab" : "A dialog is open", null);
                return SwitchTabResult.Error;
            }

            SelectedTab = tab;
            return SwitchTabResult.Ok;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
