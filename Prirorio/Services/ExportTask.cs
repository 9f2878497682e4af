/*
 * Runs an export on the cluster as a long-running task. Start begins progress tracking for the
 * export operation, then asks the session to export the scene, the devices and the start to end
 * range. Check reports Running while the manager's general state is Export and adds StorageIsFull
 * when storage is full. Stop sends StopExport only while an export is running, and Stopped ends
 * the progress tracking. Machine errors passed to OnError are gathered in Errors.
 */
using Prirorio.Model;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Prirorio.Services
{
    public class ExportTask : ILongRunningTask
    {
        private readonly IMachineRepository _machineRepository;
        private readonly Scene _scene;
        private readonly string _destPath;
        private readonly IDeviceMetadata[] _captureDevices;
        private readonly UInt64 _start;
        private readonly UInt64 _end;
        private readonly UInt32 _flags;
        private readonly Dictionary<Type, object> _exportParameters;
        private IDisposable _progressTacker;

        public List<ErrorInfo> Errors { get; } = new List<ErrorInfo>();

        public ExportTask(IMachineRepository machineRepository, Scene scene, string destPath, IDeviceMetadata[] captureDevices, ulong start, ulong end, uint flags, Dictionary<Type, object> exportParameters)
        {
            _machineRepository = machineRepository;
            _scene = scene;
            _destPath = destPath;
            _captureDevices = captureDevices;
            _start = start;
            _end = end;
            _flags = flags;
            _exportParameters = exportParameters;
        }

        public async Task Start(ICommunicationSession connection)
        {
            // Tracking starts before the export request; if the request throws, the tracker is
            // disposed and the exception rethrown.
            _progressTacker = _machineRepository.TrackProgress(OperationCode.Export);
            try
            {
                await connection.StartExport(_scene,
                  _destPath,
                  _captureDevices,
                  _start,
                  _end,
                  _flags,
                  _exportParameters);
            }
            catch
            {
                _progressTacker?.Dispose();
                throw;
            }
        }

        public async Task Stop(ICommunicationSession connection, LongRunningTaskState reason)
        {
            // StopExport is only sent while the manager reports an export in progress.
            if (_machineRepository.Manager.Status.General == GeneralState.Export)
            {
                await connection.StopExport();
            }
        }

        public LongRunningTaskState Check(IMachinesCollection machines)
        {
            // Any general state other than Export counts as FailedToStart, including an export
            // that has already ended.
            LongRunningTaskState state = _machineRepository.Manager.Status.General == GeneralState.Export ? LongRunningTaskState.Running : LongRunningTaskState.FailedToStart;

            if (_machineRepository.Manager.Status.Subsystem.GeneralStorageIsFull)
            {
                // Added as a flag, so Running and StorageIsFull can be reported together.
                state |= LongRunningTaskState.StorageIsFull;
            }
            return state;
        }

        public Task Stopped(IMachinesCollection localConfiguration)
        {
            _progressTacker?.Dispose();
            return Task.FromResult<object>(null);
        }

        public void Started()
        {
        }

        public void OnError(ClusterError error)
        {
            // Appends are made under a lock on the list itself.
            lock(Errors)
            {
                Errors.AddRange(error.MachineErrors);
            }
        }
    }
}
