using System;
using Prirorio.Model;
using Prirorio.Services;
using Prism.Events;

namespace Prirorio.Events
{
	/// <summary>
	/// The machine repository has applied a new cluster status.
	/// </summary>
	public class ClusterStatusChangedEvent : PubSubEvent<ClusterStatusChangedEventArgs>
	{
	}

	public class ClusterStatusChangedEventArgs
	{
	}

	/// <summary>
	/// A machine's control or data link changed.
	/// </summary>
	public class MachinesConnectionChangedEvent : PubSubEvent<MachinesConnectionChangedEventArgs>
	{
	}

	public class MachinesConnectionChangedEventArgs
	{
	}

	/// <summary>
	/// The manager's current operation or its progress changed.
	/// </summary>
	public class OperationProgressChanged : PubSubEvent<OperationProgressChangedEventArgs>
	{
	}

	public class OperationProgressChangedEventArgs
	{
	}

	public class CurrentOperationProgressChanged : PubSubEvent<CurrentOperationProgressChangedEventArgs>
	{
	}

	public class CurrentOperationProgressChangedEventArgs
	{
		public float Progress { get; }
		public OperationCode Operation { get; }

		public CurrentOperationProgressChangedEventArgs(float progress, OperationCode operation)
		{
			Progress = progress;
			Operation = operation;
		}
	}

	public class CamerasPowerChangedEvent : PubSubEvent<CamerasPowerChangedEventArgs>
	{
	}

	public class CamerasPowerChangedEventArgs
	{
		public bool ArePowered { get; }

		public CamerasPowerChangedEventArgs(bool arePowered)
		{
			ArePowered = arePowered;
		}
	}

	/// <summary>
	/// The set of machines or devices changed.
	/// </summary>
	public class TopologyChangedEvent : PubSubEvent<TopologyChangedEventArgs>
	{
	}

	public class TopologyChangedEventArgs
	{
	}

	public class ClusterConfigurationChangedEvent : PubSubEvent<ClusterConfigurationChangedEventArgs>
	{
	}

	public class ClusterConfigurationChangedEventArgs
	{
	}

	/// <summary>
	/// The application's configuration changed.
	/// </summary>
	public class ConfigurationChangedEvent : PubSubEvent<ConfigurationChangedEventArgs>
	{
	}

	public class ConfigurationChangedEventArgs
	{
	}

	/// <summary>
	/// The whole application became ready, not ready, or failed.
	/// </summary>
	public class SystemStatusChangedEvent : PubSubEvent<SystemStatusChangedEventArgs>
	{
	}

	public class SystemStatusChangedEventArgs
	{
		public bool IsReady { get; }
		public IMachineRepository MachineRepository { get; }
		public Exception Error { get; }

		public SystemStatusChangedEventArgs(bool isReady, IMachineRepository machineRepository)
		{
			IsReady = isReady;
			MachineRepository = machineRepository;
		}

		public SystemStatusChangedEventArgs(Exception error)
		{
			Error = error;
		}
	}

	/// <summary>
	/// The dialog to show; null closes the one shown.
	/// </summary>
	public class ShowDialogEvent : PubSubEvent<IDialog>
	{
	}
}
