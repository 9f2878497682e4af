/*
 * Value-type identifiers for machines and devices, plus simple records for device position, model
 * names and device info. MachineId compares by Id alone. DeviceId compares Id together with Type,
 * and the == and != operators route through object.Equals into the overrides. DeviceId.Empty is
 * the default value, with Id 0 and Type null.
 */
namespace Prirorio.Model
{
	public struct MachineId
	{
		public readonly int Id;

		public MachineId(int id)
		{
			Id = id;
		}

		public bool Equals(MachineId other)
		{
			return Id == other.Id;
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			return obj is MachineId && Equals((MachineId)obj);
		}

		public override int GetHashCode()
		{
			return Id;
		}

		public static bool operator ==(MachineId a, MachineId b)
		{
			// object.Equals boxes both operands and calls the overridden Equals, so == gives the
			// same result as Equals(object).
			return object.Equals(a, b);
		}

		public static bool operator !=(MachineId a, MachineId b)
		{
			return !object.Equals(a, b);
		}

		public static readonly MachineId Zero = new MachineId(0);
	}

	public struct DeviceId
	{
		public static readonly DeviceId Empty = default(DeviceId);
		public readonly int Id;
		public readonly System.Type Type;

		public DeviceId(int id, System.Type type)
		{
			Id = id;
			Type = type;
		}

		public bool Equals(DeviceId other)
		{
			return Id == other.Id && Type == other.Type;
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			return obj is DeviceId && Equals((DeviceId)obj);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// unchecked lets the multiplication wrap on overflow. For example, Id 2 with a
				// null Type hashes to 794.
				return (Id * 397) ^ (Type != null ? Type.GetHashCode() : 0);
			}
		}

		public static bool operator ==(DeviceId a, DeviceId b)
		{
			// With two arguments this binds to the static object.Equals, which dispatches to the
			// override above.
			return Equals(a, b);
		}

		public static bool operator !=(DeviceId a, DeviceId b)
		{
			return !Equals(a, b);
		}
	}

	public class CaptureDevicePosition
	{
		public Vector3D Location { get; set; }

		public Vector3D Direction { get; set; }

		public double Rotation { get; set; }

		public CaptureDevicePosition(Vector3D location, Vector3D direction, double rotation)
		{
			Location = location;
			Direction = direction;
			Rotation = rotation;
		}
	}

	public class DeviceModelInfo
	{
		public string[] ModelNames { get; }

		public DeviceModelInfo(string[] modelNames)
		{
			ModelNames = modelNames;
		}
	}

	public class CaptureDeviceInfo
	{
		public DeviceId DeviceId { get; }

		public DeviceModelInfo ModelInfo { get; set; }

		public string Name { get; set; }

		public CaptureDevicePosition Position { get; set; }

		public CaptureDeviceInfo(DeviceId deviceId)
		{
			this.DeviceId = deviceId;
		}
	}
}
