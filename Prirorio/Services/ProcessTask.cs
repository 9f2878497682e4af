/*
 * Runs processing of a scene range on the cluster as a long-running task. Start opens a progress
 * tracker for the Processing operation and asks the session to start processing. The tracker is
 * disposed if starting throws, and otherwise in Stopped. Check derives the task state from the
 * manager's general status and storage flag. Stop asks the session to stop only while the manager
 * still reports Processing. OnError collects machine errors into Errors.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Prirorio.Model;

namespace Prirorio.Services
{
	public class ProcessTask : ILongRunningTask
	{
		private readonly IMachineRepository _machineRepository;
		private readonly Scene _scene;
		private readonly string _destPath;
		private readonly ulong _start;
		private readonly ulong _end;
		private readonly int _flags;
		private readonly object _parameters;
		private IDisposable _progressTacker;

		public List<ErrorInfo> Errors { get; } = new List<ErrorInfo>();

		public ProcessTask(IMachineRepository machineRepository, Scene scene, string destPath, ulong start,
						   ulong end, int flags, object parameters)
		{
			_machineRepository = machineRepository;
			_scene = scene;
			_destPath = destPath;
			_start = start;
			_end = end;
			_flags = flags;
			_parameters = parameters;
		}

		public async Task Start(ICommunicationSession connection)
		{
			// The tracker is kept in a field because it must outlive Start and be disposed in
			// Stopped.
			_progressTacker = _machineRepository.TrackProgress(OperationCode.Processing);
			try
			{
				await connection.StartProcessing(_scene, _destPath, _start, _end, _flags, _parameters);
			}
            catch
            {
                _progressTacker?.Dispose();
                // The original exception is rethrown after the tracker is released, so the caller
                // still sees the failure.
                throw;
            }
		}

		public async Task Stop(ICommunicationSession connection, LongRunningTaskState reason)
		{
			// When the manager is no longer processing, no stop request is sent.
			if (_machineRepository.Manager.Status.General == GeneralState.Processing)
			{
				await connection.StopProcessing();
			}
		}

		public LongRunningTaskState Check(IMachinesCollection machines)
		{
			// Running while the manager is processing, otherwise Completed; a full storage flag is
			// OR-ed onto either value.
			LongRunningTaskState state = (_machineRepository.Manager.Status.General == GeneralState.Processing) ? LongRunningTaskState.Running : LongRunningTaskState.Completed;
			if (_machineRepository.Manager.Status.Subsystem.GeneralStorageIsFull)
			{
				state |= LongRunningTaskState.GeneralStorageIsFull;
			}

			return state;
		}

		public Task Stopped(IMachinesCollection localConfiguration)
		{
			// The null check covers Stopped being called without a successful TrackProgress call
			// in Start.
			_progressTacker?.Dispose();
			return Task.FromResult((object)null);
		}

		public void Started()
		{
		}

		public void OnError(ClusterError error)
		{
			// Errors may arrive on another thread; code reading Errors is covered by this lock
			// only if it locks the same list.
			lock (Errors)
			{
				Errors.AddRange(error.MachineErrors);
			}
		}
	}
}
