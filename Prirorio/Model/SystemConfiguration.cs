using System.Collections.Generic;

namespace Prirorio.Model
{
	/// <summary>
	/// Describes one configurable entity: its id and the definitions of its parameters.
	/// </summary>
	public class EntityDefinition
	{
		public int Id { get; }
		public DeviceParameterDefinition ParametersDefinition { get; }

		public EntityDefinition(int id, DeviceParameterDefinition parametersDefinition)
		{
			Id = id;
			ParametersDefinition = parametersDefinition;
		}
	}

	/// <summary>
	/// The system-wide settings of a software cluster, with the settings of each machine.
	/// </summary>
	public class SystemConfiguration : EntityConfiguration
	{
		public List<MachineConfiguration> Machines { get; } = new List<MachineConfiguration>();

		public SystemConfiguration(EntityDefinition definition) : base(definition)
		{
		}
	}

	public class MachineConfiguration : EntityConfiguration
	{
		public MachineId MachineId { get; }
		public List<CaptureHardwareConfiguration> CaptureHardware { get; } = new List<CaptureHardwareConfiguration>();

		public MachineConfiguration(EntityDefinition definition, MachineId machineId) : base(definition)
		{
			MachineId = machineId;
		}
	}

	public class CaptureHardwareConfiguration : EntityConfiguration
	{
		public List<EntityConfiguration> Devices { get; } = new List<EntityConfiguration>();

		public CaptureHardwareConfiguration(EntityDefinition definition) : base(definition)
		{
		}
	}
}
