/*
 * Backs the media manager tab. Item view models for both storages are rebuilt whenever the media
 * manager publishes a reload. Free space, progress, current operation and the general storage path
 * are read from the storage manager or machine repository on every get, so the event handlers only
 * raise PropertyChanged for them. A load starts when the cluster initializes, when a recording
 * stops, after every rename or note edit, and after the storage path changes. Copy, move and abort
 * go through the media manager; exports go through the long-running task manager over a cluster
 * connection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using NLog;
using Prirorio.Events;
using Prirorio.Model;
using Prirorio.Services;
using Prirorio.Services.Application;
using Prirorio.Services.RemoteControl;
using Prirorio.Services.RemoteControl.Requests;
using Prism.Commands;
using Prism.Events;

namespace Prirorio.ViewModels.MediaManagementTab
{
    /// <summary>
    /// The media manager tab: recording storage and general storage side by side, copy or move to
    /// general storage, delete, rename, notes, export and the general storage path. It answers the
    /// remote storage requests with the same code; a user's action reports its failure in a dialog,
    /// a remote request in its response.
    /// </summary>
    public class MediaManagementVm : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Divisor for free space: 1 &lt;&lt; 30 is 1073741824 bytes, so 5368709120 free bytes read
        /// as 5.0.
        /// </summary>
        private const float BytesPerGigabyte = 1 << 30;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly MediaManager _mediaManager;
        private readonly StorageManager _storageManager;
        private readonly LongRunningTaskManager _longRunningTaskManager;
        private readonly IMachineRepository _machineRepository;
        private readonly IClusterCommunicator _communicator;
        private readonly DialogService _dialogService;
        private readonly RmtRequestSubscriber _rmtSubscriber;
        /// <summary>
        /// Wraps the dialog service, so user commands can pass it wherever a remote request passes
        /// its own reporter.
        /// </summary>
        private readonly IRmtRequestReporter _dialogReporter;
        /// <summary>
        /// These start empty, so bindings never see null before the first load.
        /// </summary>
        private RecordingItemVm[] _recordingStorage = new RecordingItemVm[0];
        private RecordingItemVm[] _generalStorage = new RecordingItemVm[0];
        private string[] _folders = new string[0];
        private bool _isProcessing;

        public RecordingItemVm[] RecordingStorage
        {
            get { return _recordingStorage; }
            private set
            {
                _recordingStorage = value;
                OnPropertyChanged();
            }
        }

        public RecordingItemVm[] GeneralStorage
        {
            get { return _generalStorage; }
            private set
            {
                _generalStorage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The subfolders of the general storage path, as the cluster lists them.
        /// </summary>
        public string[] Folders
        {
            get { return _folders; }
            private set
            {
                _folders = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True while scenes are copied or moved.
        /// </summary>
        public bool IsProcessing
        {
            get { return _isProcessing; }
            private set
            {
                _isProcessing = value;
                OnPropertyChanged();
            }
        }

        // The repository has no manager until the session's first status.
        public string GeneralStoragePath => _machineRepository.Manager?.GeneralStoragePath;
        public string CurrentOperation => _machineRepository.Manager?.CurrentOperation.GetDescription();
        /// <summary>
        /// The manager's progress is scaled by 100, so 0.25 reads as 25. With no manager yet, it
        /// reads 0.
        /// </summary>
        public float Progress => (_machineRepository.Manager?.CurrentOperationProgress ?? 0) * 100;

        /// <summary>
        /// Asked of the storage manager on every read; OnStorageMetricUpdated raises the change for
        /// both values.
        /// </summary>
        public float RecordingStorageFreeSpace => _storageManager.GetStorageStatus(MediaLocation.Recordings).FreeSpace / BytesPerGigabyte;
        public float GeneralStorageFreeSpace => _storageManager.GetStorageStatus(MediaLocation.General).FreeSpace / BytesPerGigabyte;

        /// <summary>
        /// The export settings the user picks; an empty camera name exports every camera.
        /// </summary>
        public StartExportRequest Export { get; } = new StartExportRequest
        {
            CameraName = "",
            ExportFormat = StartExportRequest.Format.mp4_h264,
            Quality = StartExportRequest.CompressionQuality.high
        };

        /// <summary>
        /// The leading empty entry is the all-cameras choice that Export starts with. The camera
        /// names after it are read from the repository on every get, which OnReloaded triggers.
        /// </summary>
        public string[] CameraNames => new[] { "" }.Concat(_machineRepository.GetDevices<Camera>().Select(x => x.Name)).ToArray();
        public Array Formats { get; } = Enum.GetValues(typeof(StartExportRequest.Format));
        public Array Qualities { get; } = Enum.GetValues(typeof(StartExportRequest.CompressionQuality));

        public ICommand CopyCommand { get; }
        public ICommand MoveCommand { get; }
        public ICommand AbortCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand StopExportCommand { get; }
        public ICommand SetStoragePathCommand { get; }
        public ICommand BrowseStoragePathCommand { get; }
        public event PropertyChangedEventHandler PropertyChanged;

        public MediaManagementVm(MediaManager mediaManager, StorageManager storageManager,
            LongRunningTaskManager longRunningTaskManager, IMachineRepository machineRepository,
            IClusterCommunicator communicator, IClusterEventsService clusterEventsService,
            IEventAggregator eventAggregator, DialogService dialogService, RmtRequestSubscriber rmtSubscriber)
        {
            _mediaManager = mediaManager;
            _storageManager = storageManager;
            _longRunningTaskManager = longRunningTaskManager;
            _machineRepository = machineRepository;
            _communicator = communicator;
            _dialogService = dialogService;
            _rmtSubscriber = rmtSubscriber;
            _dialogReporter = new DialogServiceReporter(dialogService);

            // Every handler sets bound properties, so all of them run on the UI thread.
            eventAggregator.GetEvent<MediaManagerReloadedEvent>().Subscribe(OnReloaded, ThreadOption.UIThread);
            eventAggregator.GetEvent<MediaManagerProcessingStarted>().Subscribe(OnProcessingStarted, ThreadOption.UIThread);
            eventAggregator.GetEvent<MediaManagerProcessingCompletedEvent>().Subscribe(OnProcessingCompleted, ThreadOption.UIThread);
            eventAggregator.GetEvent<StorageMetricUpdatedEvent>().Subscribe(OnStorageMetricUpdated, ThreadOption.UIThread);
            eventAggregator.GetEvent<OperationProgressChanged>().Subscribe(OnOperationProgressChanged, ThreadOption.UIThread);
            eventAggregator.GetEvent<RecordingStateChangedEvent>().Subscribe(OnRecordingStateChanged, ThreadOption.UIThread);
            // After the storage and media managers (priority 1).
            clusterEventsService.SubscribeForClusterInitialization(OnClusterInitialized, 2);

            // Copy and move differ only in the action handed to the media manager.
            CopyCommand = new DelegateCommand(() => Process(MediaProcessingAction.Copy));
            MoveCommand = new DelegateCommand(() => Process(MediaProcessingAction.Move));
            AbortCommand = new DelegateCommand(OnAbort);
            DeleteCommand = new DelegateCommand<object>(OnDelete);
            ExportCommand = new DelegateCommand<SceneItemVm>(OnExport);
            StopExportCommand = new DelegateCommand(OnStopExport);
            SetStoragePathCommand = new DelegateCommand<string>(OnSetStoragePath);
            BrowseStoragePathCommand = new DelegateCommand(OnBrowseStoragePath);

            ConfigureRmtAccess();
        }

        private void ConfigureRmtAccess()
        {
            // Every handler answers with a null result; failures, where they are caught, go to the
            // request's own reporter.
            _rmtSubscriber.RegisterRequest((StartUploadRequest request, IRmtRequestReporter reporter) => StartUpload(request, reporter));
            _rmtSubscriber.RegisterRequest((StopUploadRequest request, IRmtRequestReporter reporter) => StopUpload());
            _rmtSubscriber.RegisterRequest((StartExportRequest request, IRmtRequestReporter reporter) => StartExport(request, reporter));
            _rmtSubscriber.RegisterRequest((StopExportRequest request, IRmtRequestReporter reporter) => StopExport(reporter));
            _rmtSubscriber.RegisterRequest((SetStoragePathRequest request, IRmtRequestReporter reporter) => SetStoragePath(request.Path, reporter));
        }

        /// <summary>
        /// The session holds the cluster until this returns, so the load waits for it and is not
        /// awaited here.
        /// </summary>
        private Task OnClusterInitialized(ICommunicationSession session)
        {
            Reload();
            return Task.FromResult<object>(null);
        }

        /// <summary>
        /// This is async void, so a failing load has to be caught here. The lists themselves change
        /// only through the reloaded event that OnReloaded handles.
        /// </summary>
        private async void Reload()
        {
            try
            {
                await _mediaManager.Load();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to load storages");
            }
        }

        private async void OnReloaded(MediaManagerReloadedEventArgs e)
        {
            // Fresh item view models are built, each given this instance, so selections made on
            // the old items are dropped.
            RecordingStorage = e.Sts.GetRecordings().Select(x => new RecordingItemVm(this, x)).ToArray();
            GeneralStorage = e.Lts.GetRecordings().Select(x => new RecordingItemVm(this, x)).ToArray();
            // These are computed properties, so their changes are raised by hand.
            OnPropertyChanged(nameof(GeneralStoragePath));
            OnPropertyChanged(nameof(CameraNames));
            // Reuses the metric handler to refresh both free-space values.
            OnStorageMetricUpdated(null);
            try
            {
                // Runs after the lists are shown; if listing fails, Folders keeps its previous
                // value.
                Folders = await _storageManager.EnumeraStoragePath(GeneralStoragePath);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to list the folders of general storage");
            }
        }

        private void OnStorageMetricUpdated(StorageMetricUpdatedEventArgs obj)
        {
            OnPropertyChanged(nameof(RecordingStorageFreeSpace));
            OnPropertyChanged(nameof(GeneralStorageFreeSpace));
        }

        private void OnOperationProgressChanged(OperationProgressChangedEventArgs obj)
        {
            OnPropertyChanged(nameof(CurrentOperation));
            OnPropertyChanged(nameof(Progress));
        }

        /// <summary>
        /// A recording that ended is listed.
        /// </summary>
        private void OnRecordingStateChanged(RecordingStateChangedEventArgs e)
        {
            // Starting a recording changes nothing here.
            if (!e.IsRecording)
                Reload();
        }

        private void OnProcessingStarted(MediaManagerProcessingStartedEventArgs obj) => IsProcessing = true;

        private void OnProcessingCompleted(MediaManagerProcessingCompletedEventArgs e)
        {
            IsProcessing = false;
            // The error is shown unless the completion asks for no notification.
            if (e.Error != null && !e.SuppressCompletionNotification)
                _dialogService.ShowErrorDialog("Failed to copy to general storage", e.Error.Message, "Ok");
        }

        private void Process(MediaProcessingAction action)
        {
            // Gathers the selected scenes from every recording on recording storage; items on
            // general storage are never included.
            var scenes = RecordingStorage.SelectMany(x => x.Scenes).Where(x => x.IsSelected).Select(x => x.Scene).ToArray();
            // Nothing happens when no scene is selected or the manager is already busy.
            // IsProcessing follows the processing events, not this call.
            if (scenes.Length > 0 && !_mediaManager.IsProcessing)
                _mediaManager.Start(action, scenes);
        }

        private async void OnAbort()
        {
            await _mediaManager.Abort();
        }

        private async void OnExport(SceneItemVm item)
        {
            await StartExport(item.Scene, Export, _dialogReporter);
        }

        private async void OnStopExport()
        {
            await StopExport(_dialogReporter);
        }

        private async void OnSetStoragePath(string path)
        {
            await SetStoragePath(path, _dialogReporter);
        }

        private async void OnDelete(object item)
        {
            // The command passes either a scene item or a recording item; the confirmation names
            // whichever one it got.
            var scene = (item as SceneItemVm)?.Scene;
            var recording = (item as RecordingItemVm)?.Recording;
            if (!await _dialogService.ShowConfirmation($"Are you sure you want to delete \"{scene?.SceneName ?? recording.RecordingName}\"?", string.Empty)) return;

            // MediaManager loads the storages again itself.
            await Report(scene != null
                ? _mediaManager.Delete(scene.Recording.MediaLocation, scene)
                : _mediaManager.Delete(recording.MediaLocation, recording), "Failed to delete");
        }

        /// <summary>
        /// The storage manager's edit starts here; Edit awaits it and then loads the storages
        /// again.
        /// </summary>
        internal void Rename(Recording recording, string name) => Edit(_storageManager.RenameRecord(recording, name), "Failed to rename recording");

        internal void Rename(Scene scene, string name) => Edit(_storageManager.RenameScene(scene, name), "Failed to rename scene");

        internal void EditNote(Scene scene, string note) => Edit(_storageManager.EditNote(scene, note), "Failed to edit notes");

        /// <summary>
        /// Edits change the cached storage without publishing it, so it is loaded again, also after
        /// a failure, which shows the names as they are.
        /// </summary>
        private async void Edit(Task edit, string error)
        {
            // Report never rethrows, so the reload runs after success and failure alike.
            await Report(edit, error);
            Reload();
        }

        /// <summary>
        /// Logs the failure and shows it in a dialog, with the given text as title and the
        /// exception's message as detail.
        /// </summary>
        private async Task Report(Task task, string error)
        {
            try
            {
                await task;
            }
            catch (Exception e)
            {
                Logger.Error(e, error);
                _dialogReporter.Report(error, e.Message);
            }
        }

        private async void OnBrowseStoragePath()
        {
            // The folder dialog opens at the current path; a null result leaves the setting as it
            // is.
            var path = _dialogService.OpenSelectFolderDialog(GeneralStoragePath);
            if (path != null)
                await SetStoragePath(path, _dialogReporter);
        }

        /// <summary>
        /// The scene is looked up on recording storage; the copy goes on after the answer.
        /// </summary>
        private async Task<object> StartUpload(StartUploadRequest request, IRmtRequestReporter reporter)
        {
            // A null scene ends the request without a copy.
            var scene = await _storageManager.FindSceneForRequest(request, reporter);
            if (scene != null)
                Copy(scene);
            return null;
        }

        /// <summary>
        /// StartUpload does not await this, so the copy's outcome reaches the tab only through the
        /// processing events.
        /// </summary>
        private async void Copy(Scene scene)
        {
            await _mediaManager.Start(MediaProcessingAction.Copy, scene);
        }

        /// <summary>
        /// Only a copy or move is stopped: Abort stops whatever task runs, a recording too.
        /// </summary>
        private async Task<object> StopUpload()
        {
            // Answers null whether or not anything was aborted; the reporter is never used.
            if (_mediaManager.IsProcessing)
                await _mediaManager.Abort();
            return null;
        }

        private async Task<object> StartExport(StartExportRequest request, IRmtRequestReporter reporter)
        {
            var scene = await _storageManager.FindSceneForRequest(request, reporter);
            // Awaited, so a failure to start the export reaches this request's reporter before the
            // answer is sent.
            if (scene != null)
                await StartExport(scene, request, reporter);
            return null;
        }

        /// <summary>
        /// Starts exporting the cameras the settings name, or every camera without a name. Errors the
        /// cluster reports while the export runs are shown when it ends.
        /// </summary>
        private async Task StartExport(Scene scene, StartExportRequest settings, IRmtRequestReporter reporter)
        {
            // An empty CameraName keeps every camera; otherwise names must match exactly. For
            // example, "Cam1" against cameras Cam1 and Cam2 keeps one camera, and an unknown name
            // keeps none.
            var cameras = _machineRepository.GetDevices<Camera>()
                .Where(x => string.IsNullOrEmpty(settings.CameraName) || x.Name == settings.CameraName).ToArray<IDeviceMetadata>();
            if (cameras.Length == 0)
            {
                reporter.Report($"Unable to find camera \"{settings.CameraName}\"", "");
                return;
            }

            var exportSettings = new CameraExportSettings
            {
                Container = settings.GetContainer(),
                Compression = settings.GetCompressionType(),
                Quality = settings.GetCompressionQuality()
            };
            // A missing Start or End becomes 0, and missing Flags become the default value. The
            // compression settings are keyed to the Camera type.
            var task = new ExportTask(_machineRepository, scene, settings.ExportPath, cameras,
                (ulong)settings.Start.GetValueOrDefault(), (ulong)settings.End.GetValueOrDefault(), settings.Flags.GetValueOrDefault(),
                new Dictionary<Type, object> { [typeof(Camera)] = exportSettings });
            ILongRunningTaskContainer container;
            try
            {
                // Media is closed on the same connection before the task starts. The connection is
                // disposed as soon as the start returns, while the export goes on.
                using (var connection = await _communicator.Communicate())
                {
                    await _storageManager.CloseMedia(connection);
                    container = await _longRunningTaskManager.StartLongRunningTask(task, connection);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to start export");
                reporter.Report("Failed to start export", e.Message);
                return;
            }

            // Not awaited, so the request is answered as soon as the export has started.
            ShowErrorsAtEnd(container, task);
        }

        private async void ShowErrorsAtEnd(ILongRunningTaskContainer container, ExportTask task)
        {
            await container.WaitForCompletion();
            // Errors is locked while it is read, so the count and the joined text see one state.
            // The errors go to a dialog even when a remote request started the export.
            lock (task.Errors)
            {
                if (task.Errors.Count > 0)
                    _dialogReporter.Report("Export failed", string.Join(Environment.NewLine, task.Errors.Select(x => x.Text)));
            }
        }

        /// <summary>
        /// Only an export is stopped, not another task that runs.
        /// </summary>
        private async Task<object> StopExport(IRmtRequestReporter reporter)
        {
            try
            {
                // StopLongRunningTask names no task, so the general state is what decides whether
                // the running task is an export.
                if (_machineRepository.Manager.Status.General == GeneralState.Export)
                    await _longRunningTaskManager.StopLongRunningTask();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to stop export");
                reporter.Report("Failed to stop export", e.Message);
            }

            return null;
        }

        private async Task<object> SetStoragePath(string path, IRmtRequestReporter reporter)
        {
            try
            {
                // The storages load again only when the path setter returns true. That load
                // refreshes both lists and Folders through OnReloaded.
                if (await _storageManager.SetLtsStoragePath(path))
                    await _mediaManager.Load();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to set the general storage path");
                reporter.Report("Failed to set the general storage path", e.Message);
            }

            return null;
        }

        /// <summary>
        /// Drops the remote handlers with the session.
        /// </summary>
        public void Dispose()
        {
            _rmtSubscriber.Dispose();
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // CallerMemberName supplies the calling setter's property name; computed properties
            // pass their names with nameof.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
