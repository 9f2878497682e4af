/*
 * Groups device parameter definitions as cameras. Two definitions are equal when the string
 * parameters found for the vendor and model semantics carry the same Tooltip, and their definition
 * trees match node by node on Id, Title and child order. The shared Instance serves as the
 * comparer. Equals runs the vendor and model checks first and only then walks both trees through
 * EqualsRecursive.
 */
using System.Collections.Generic;
using System.Linq;
using Prirorio.Model;

namespace Prirorio.Services
{
	internal class CameraGroupingEqualtityComparer : IEqualityComparer<DeviceParameterDefinition>
	{
		public static readonly CameraGroupingEqualtityComparer Instance = new CameraGroupingEqualtityComparer();

		private const int DeviceParameterSemanticDeviceVendorSemanticId = 1;
		private const int DeviceParameterSemanticDeviceModelSemanticId = 2;

		/// <summary>
		/// The definition's own hash covers the Id tree and child counts, which Equals compares too,
		/// so definitions that compare equal land in the same hash bucket.
		/// </summary>
		public int GetHashCode(DeviceParameterDefinition obj)
		{
			return obj.GetHashCode();
		}

		public bool Equals(DeviceParameterDefinition x, DeviceParameterDefinition y)
		{
			if (x == y)
			{
				return true;
			}

			if (x == null || y == null)
			{
				return false;
			}

			// A missing or non-string parameter yields a null Tooltip. So two definitions that
			// both lack a vendor parameter pass this check, while one without it and one with a
			// Tooltip fail.
			if ((x.FindBySemantic(DeviceParameterSemanticDeviceVendorSemanticId) as StringDeviceParameterDefinition)?.Tooltip !=
				(y.FindBySemantic(DeviceParameterSemanticDeviceVendorSemanticId) as StringDeviceParameterDefinition)?.Tooltip)
			{
				return false;
			}

			if ((y.FindBySemantic(DeviceParameterSemanticDeviceModelSemanticId) as StringDeviceParameterDefinition)?.Tooltip !=
				(x.FindBySemantic(DeviceParameterSemanticDeviceModelSemanticId) as StringDeviceParameterDefinition)?.Tooltip)
			{
				return false;
			}

			return EqualsRecursive(x, y);
		}

		private bool EqualsRecursive(DeviceParameterDefinition x, DeviceParameterDefinition y)
		{
			if (x == y)
			{
				return true;
			}

			if (x == null || y == null)
			{
				return false;
			}

			// Title is compared along with Id at every level of the tree, not only at the root.
			if (x.Id != y.Id || x.Title != y.Title)
			{
				return false;
			}

			if (x.Children.Count != y.Children.Count)
			{
				return false;
			}

			// Children are matched by position, so the same children in a different order make the
			// trees unequal.
			for (int i = 0; i < x.Children.Count; i++)
			{
				if (!EqualsRecursive(x.Children[i], y.Children[i]))
				{
					return false;
				}
			}

			return true;
		}
	}
}
