/*
 * Runs one recording session as a long-running task. Start and Stop ask the communication session
 * to begin and end recording, and Started and Stopped announce the change through the event
 * aggregator. In between, OnError gathers per-machine error text under a lock, and Check maps the
 * manager's general status to a task state. Started fills the set of inactive capture devices that
 * Stopped's telemetry validation leaves out, so it needs to run first. A FailedToStart reason
 * given to Stop makes Stopped publish nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prirorio.Annotations;
using Prirorio.Events;
using Prirorio.Model;
using Prism.Events;

namespace Prirorio.Services
{
    class RecordingTask : ILongRunningTask
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IMachineRepository _machineRepository;
        private readonly Configuration _configuration;
        private readonly string _recordingName;
        private readonly Guid _recordingId;
        private readonly string _sceneName;
        private readonly Guid _sceneId;
        /// <summary>
        /// Set by Stop from its reason flags; when true, Stopped skips all reporting.
        /// </summary>
        private bool _failedToStart;
        /// <summary>
        /// Error lines built by OnError; every access locks the list itself because both OnError
        /// and Stopped use it.
        /// </summary>
        private readonly List<string> _errors = new List<string>();
        /// <summary>
        /// Capture devices that were inactive when Started ran; their streams are left out of
        /// telemetry validation.
        /// </summary>
        private readonly HashSet<DeviceId> _devicesToIgnore = new HashSet<DeviceId>();

        public RecordingTask(IEventAggregator eventAggregator, IMachineRepository machineRepository, Configuration configuration, [NotNull] string recordName, Guid recordId, [NotNull] string sceneName, Guid sceneId)
        {
            _configuration = configuration;
            _eventAggregator = eventAggregator;
            _machineRepository = machineRepository;
            _recordingName = recordName;
            _recordingId = recordId;
            _sceneName = sceneName;
            _sceneId = sceneId;
        }

        /// <summary>
        /// Leaves both names null and both ids Guid.Empty, and those values go to StartRecording.
        /// </summary>
        public RecordingTask(IEventAggregator eventAggregator, IMachineRepository machineRepository, Configuration configuration)
        {
            _configuration = configuration;
            _eventAggregator = eventAggregator;
            _machineRepository = machineRepository;
        }

        public async Task Start(ICommunicationSession connection)
        {
            Guid volumeId = Guid.Parse("631F662B-AB08-4BB4-B2BE-7A5DA9C215EF");
            await connection.StartRecording("Volume", _recordingName, _sceneName, volumeId, _recordingId, _sceneId);
        }

        public async Task Stop(ICommunicationSession connection, LongRunningTaskState reason)
        {
            // Stored before stopping so Stopped, which runs afterwards, knows whether to report at
            // all.
            _failedToStart = reason.HasFlag(LongRunningTaskState.FailedToStart);
            await connection.StopRecording();
        }

        public void Started()
        {
            // Cleared first so a reused instance does not carry over devices from an earlier run.
            _devicesToIgnore.Clear();
            foreach (var device in _machineRepository.GetDevices<ICaptureDevice>())
            {
                if (!device.IsActive)
                {
                    _devicesToIgnore.Add(device.Id);
                }
            }

            _eventAggregator.GetEvent<RecordingStateChangedEvent>().Publish(new RecordingStateChangedEventArgs(true, null, false));
        }

        public Task Stopped(IMachinesCollection localConfiguration)
        {
            if (!_failedToStart)
            {
                string errors;
                bool hasWarnings = false;
                lock (_errors)
                {
                    errors = string.Join("\n", _errors);
                }

                // Telemetry is validated only when no cluster errors were gathered, so cluster
                // errors take precedence and hasWarnings stays false for them.
                if (string.IsNullOrWhiteSpace(errors))
                {
                    var validationWarnings = ValidateRecordingTelemetry(_machineRepository.Machines);
                    if (validationWarnings.Length > 0)
                    {
                        errors = string.Join("\n", validationWarnings);
                        hasWarnings = true;
                    }
                }

                // The scene is read again: a list taken while it recorded did not hold it.
                _eventAggregator.GetEvent<StorageAffectedEvent>().Publish(new StorageAffectedEventArgs(MediaLocation.Ssd, _recordingId, _sceneId));
                // Published after the storage event; errors is empty when nothing was found, and
                // hasWarnings separates telemetry warnings from cluster errors.
                _eventAggregator.GetEvent<RecordingStateChangedEvent>().Publish(new RecordingStateChangedEventArgs(false, errors, hasWarnings));
            }

            // Nothing here awaits, so an already completed task is returned.
            return Task.FromResult<object>(null);
        }

        public void OnError(ClusterError error)
        {
            lock (_errors)
            {
                if (error != null)
                {
                    for (int i = 0; i < error.MachineErrors.Length; i++)
                    {
                        // A null error adds nothing, and errors whose machine id matches no known
                        // machine are dropped.
                        var machine = _machineRepository.Machines.FirstOrDefault(x => x.Id == error.MachineErrors[i].MachineId);
                        if (machine != null)
                        {
                            _errors.Add(machine.Name + ": " + error.MachineErrors[i].Text);
                        }
                    }
                }
            }
        }

        public LongRunningTaskState Check(IMachinesCollection machines)
        {
            // Error status maps to Failed and any other status to Success; Stopping then adds its
            // flag to whichever was chosen.
            LongRunningTaskState state = _machineRepository.Manager.Status.General == GeneralState.Error ? LongRunningTaskState.Failed : LongRunningTaskState.Success;
            if (_machineRepository.Manager.Status.General == GeneralState.Stopping)
            {
                state |= LongRunningTaskState.Stopping;
            }

            return state;
        }

        /// <summary>
        /// Validates recording, returns array of strings describing issues with cameras
        /// </summary>
        /// <param name="telemetry">Recording telemetry</param>
        /// <returns>Issues with cameras</returns>
        private string[] ValidateRecordingTelemetry(StreamTelemetry[] telemetry)
        {
            // Counts how many streams reported each captured-frame total.
            var counters = new Dictionary<ulong, int>();
            foreach (var item in telemetry)
            {
                if (!counters.TryGetValue(item.CapturedFrames, out var counter))
                {
                    counters[item.CapturedFrames] = 1;
                }
                else
                {
                    counters[item.CapturedFrames] = counter + 1;
                }
            }

            // The most frequent total becomes the reference, and on a tie OrderByDescending keeps
            // insertion order, so the total seen first wins. Totals 100, 100, 98 give counts {100:
            // 2, 98: 1} and reference 100. Groups from GroupBy are never empty, so First has an
            // element.
            ulong mostCommonCapturedFrames = counters.OrderByDescending(x => x.Value).First().Key;
            var list = new List<string>();
            var localList = new List<string>();
            foreach (var item in telemetry)
            {
                localList.Clear();

                // Zero and values of long.MaxValue or above are not reported.
                if (item.TransmissionErrors != 0 && item.TransmissionErrors < long.MaxValue)
                {
                    localList.Add("Transmission errors: " + item.TransmissionErrors);
                }

                if (item.DroppedFrames != 0 && item.DroppedFrames < long.MaxValue)
                {
                    localList.Add("Dropped frames: " + item.DroppedFrames);
                }

                bool framesOk = CheckNumberOfCapturedFrames(mostCommonCapturedFrames, item.CapturedFrames);
                if (!framesOk)
                {
                    localList.Add("Number of captured frames is different from average of other cameras");
                }

                if (localList.Count > 0)
                {
                    list.Add($"Camera '{item.Name}' ({string.Join(",", localList)})");
                }
            }

            return list.ToArray();
        }

        private bool CheckNumberOfCapturedFrames(ulong referenceCapturedFrames, ulong streamCapturedFrames)
        {
            // Subtracts the smaller value from the larger because ulong subtraction cannot go
            // negative.
            var difference = streamCapturedFrames > referenceCapturedFrames
                ? streamCapturedFrames - referenceCapturedFrames
                : referenceCapturedFrames - streamCapturedFrames;

            var threshold = ConfigurationHelper.GetMaxFramesThreshold(_configuration);
            if (threshold.IsPercents)
            {
                // A percent threshold scales with the reference: reference 1000 with threshold 1
                // allows a difference of up to 10 frames.
                return difference <= (referenceCapturedFrames / 100.0) * threshold.Value;
            }

            // Otherwise the threshold is an absolute frame count, and a difference equal to it
            // still passes.
            return difference <= threshold.Value;
        }

        private string[] ValidateRecordingTelemetry(IMachinesCollection machines)
        {
            // Offline devices and devices ignored since Started are dropped, while streams without
            // a capture device are kept under group -1. Each group gets its own reference frame
            // count, so a camera is compared only with its group.
            var groupedByGroupId = machines
                .SelectMany(x => x.Telemetry?.Recording?.Streams ?? new StreamTelemetry[0])
                .Where(x => x.CaptureDevice?.IsOffline != true && !_devicesToIgnore.Contains(x.Id))
                .GroupBy(x => x.CaptureDevice?.GroupId ?? -1);

            var list = new List<string>();
            foreach (var item in groupedByGroupId)
            {
                list.AddRange(ValidateRecordingTelemetry(item.ToArray()));
            }

            return list.ToArray();
        }
    }
}
