/*
 * Event payloads that report cluster link changes, per-machine metrics, cluster status, telemetry
 * and operation progress to subscribers. Each is a plain holder, filled through its constructor
 * and read-only afterwards. Two parts are filled after construction instead: the data-stream map
 * and the storage list on the progress payload.
 */
using System;
using System.Collections.Generic;

namespace Prirorio.Model
{
	public class ClusterConnectivityChangedEventArgs : EventArgs
	{
		public bool IsConnected { get; }

		public ClusterConnectivityChangedEventArgs(bool isConnected)
		{
			IsConnected = isConnected;
		}
	}

	/// <summary>
	/// The machines whose data link is open.
	/// </summary>
	public class DataStreamConnectionInfo : EventArgs
	{
		/// <summary>
		/// Starts empty. The property has no setter but the dictionary itself is mutable, so
		/// whoever raises the event adds one entry per machine after creating it.
		/// </summary>
		public Dictionary<MachineId, bool> ConnectedDataStreams { get; } = new Dictionary<MachineId, bool>();
	}

	public class MachineMetricsReceivedEventArgs : EventArgs
	{
		public MachineMetrics Metrics { get; }
		public MachineId MachineId { get; }

		public MachineMetricsReceivedEventArgs(MachineMetrics metrics, MachineId machineId)
		{
			Metrics = metrics;
			MachineId = machineId;
		}
	}

	public class ClusterStatusReceivedEventArgs : EventArgs
	{
		public ClusterStatus Status { get; }

		public ClusterStatusReceivedEventArgs(ClusterStatus status)
		{
			Status = status;
		}
	}

	public class TelemetryReceivedEventArgs : EventArgs
	{
		public MachineId MachineId { get; }
		public MachineTelemetry Telemetry { get; }

		public TelemetryReceivedEventArgs(MachineId machineId, MachineTelemetry telemetry)
		{
			MachineId = machineId;
			Telemetry = telemetry;
		}
	}

	public class MachineOperationProgressChangedEventArgs : EventArgs
	{
		public MachineId MachineId { get; }
		/// <summary>
		/// Fraction done, from 0 to 1.
		/// </summary>
		public float Progress { get; }
		/// <summary>
		/// Unlike the other members this one is settable and not set by the constructor, so it
		/// stays null unless the raiser assigns it afterwards.
		/// </summary>
		public StorageStatus[] StorageStatus { get; set; }

		public MachineOperationProgressChangedEventArgs(MachineId machineId, float progress)
		{
			MachineId = machineId;
			Progress = progress;
		}
	}
}
