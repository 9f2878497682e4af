/*
 * Data records describing a cluster: manager status, machines and their storage metrics, a
 * configuration snapshot, logs, per-machine metrics and errors. Machine.MetricsInfo holds free and
 * total space, while MachineMetrics holds used and total space for the same Sts and Lts pair.
 * ClusterError.OnlyWarnings classifies the collected machine errors by their codes.
 */
using System;
using System.Linq;
using System.Windows;

namespace Prirorio.Model
{

	public struct VersionInfo
	{
		public readonly sbyte Major;
		public readonly sbyte Minor;
		public readonly sbyte Build;

		public VersionInfo(sbyte major, sbyte minor, sbyte build)
		{
			Major = major;
			Minor = minor;
			Build = build;
		}
	}

	public class Manager
	{
		public float CurrentOperationProgress { get; set; }
		public OperationCode CurrentOperation { get; set; }
		public ManagerStatus Status { get; set; }
		public string ClusterName { get; set; }
		public string GeneralStoragePath { get; set; }
		public VersionInfo Version { get; set; }
		public int License { get; set; }
	}

	public class Machine
	{
		public class MetricsInfo
		{
			public MetricsInfo(ulong stsFreeSpace, ulong ltsFreeSpace, ulong stsTotalSpace, ulong ltsTotalSpace)
			{
				StsFreeSpace = stsFreeSpace;
				LtsFreeSpace = ltsFreeSpace;
				StsTotalSpace = stsTotalSpace;
				LtsTotalSpace = ltsTotalSpace;
			}

			public ulong StsFreeSpace { get; }
			public ulong LtsFreeSpace { get; }
			public ulong StsTotalSpace { get; }
			public ulong LtsTotalSpace { get; }
		}

		public MachineId Id { get; }
		public string Name { get; }
		public MachineConnectionState ConnectionState { get; set; }
		public MachineConnectionState DataConnectionState { get; set; }
		public MetricsInfo Metrics { get; set; }
		public MachineStatus Status { get; set; }
		public MachineTelemetry Telemetry { get; set; }

		/// <summary>
		/// Accepts a raw integer and wraps it in a MachineId; the overload below takes a MachineId
		/// directly.
		/// </summary>
		public Machine(int id, string name)
		{
			Id = new MachineId(id);
			Name = name;
		}

		public Machine(MachineId id, string name)
		{
			Id = id;
			Name = name;
		}
	}

	public class ClusterConfiguration
	{
		public readonly Manager Manager;
		public readonly Machine[] Machines;
		public readonly ICaptureDevice[] Devices;

		/// <summary>
		/// Stores the given array references as they are; readonly stops the fields from being
		/// reassigned, but array elements can still be changed.
		/// </summary>
		public ClusterConfiguration(Manager manager, Machine[] machines, ICaptureDevice[] devices)
		{
			Devices = devices;
			Manager = manager;
			Machines = machines;
		}
	}

	public class MachineLog
	{
		public int Id;
		public byte[] Log;
	}

	public class MachineMetrics
	{
		public MachineMetrics(MachineId machineId, ulong stsUsedSpace, ulong ltsUsedSpace, ulong stsTotalSpace, ulong ltsTotalSpace)
		{
			MachineId = machineId;
			StsUsedSpace = stsUsedSpace;
			LtsUsedSpace = ltsUsedSpace;
			StsTotalSpace = stsTotalSpace;
			LtsTotalSpace = ltsTotalSpace;
		}

		public readonly ulong StsUsedSpace;
		public readonly ulong LtsUsedSpace;
		public readonly ulong StsTotalSpace;
		public readonly ulong LtsTotalSpace;
		public readonly MachineId MachineId;
	}

	public class ErrorInfo
	{
		public readonly int Code;
		public readonly string Text;
		public readonly MachineId MachineId;
		public ErrorInfo(MachineId machineId, int code, string text)
		{
			MachineId = machineId;
			Code = code;
			Text = text;
		}
	}

	public class ClusterError
	{
		public readonly ErrorInfo[] MachineErrors;

		/// <summary>
		/// True only when the array is present and every code is 1 or less. Codes {0, 1} give true,
		/// {1, 2} give false, an empty array gives true, and a null array gives false.
		/// </summary>
		public bool OnlyWarnings => MachineErrors?.All(x => x.Code <= 1) ?? false;

		public ClusterError(ErrorInfo[] machineErrors)
		{
			MachineErrors = machineErrors;
		}
	}
}
