using System.Net;

namespace Prirorio.Model
{
	public class ClusterStatus
	{
		public ManagerStatus ManagerStatus { get; set; }
		public MachineStatus[] MachineStatus { get; set; }
		public StorageStatus[] StorageStatuses { get; set; }
	}

	public class ManagerStatus
	{
		public GeneralState General { get; set; }
		/// <summary>
		/// Filled in locally from the manager link, not sent by the cluster.
		/// </summary>
		public IPEndPoint Endpoint { get; set; }
		public SubsystemStatus Subsystem { get; set; } = new SubsystemStatus();
	}

	public class MachineStatus : ManagerStatus
	{
		public MachineId MachineId { get; set; }
		public IPEndPoint RecoveryEndpoint { get; set; }
		public ErrorInfo ErrorInfo { get; set; }
		/// <summary>
		/// The devices of this machine whose preview stream runs.
		/// </summary>
		public DeviceId[] StreamingDevices { get; set; }

		public override string ToString() => General.ToString();
	}

	public class SubsystemStatus
	{
		public bool CaptureDevicePowered { get; set; }
		public bool GeneralStorageIsFull { get; set; }
		public bool RecordingStorageIsFull { get; set; }
	}
}
