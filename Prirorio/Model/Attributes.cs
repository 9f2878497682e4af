using System;

namespace Prirorio.Model
{
	/// <summary>
	/// Marks a Configuration property the user may override in the user settings.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class CanOverrideAttribute : Attribute
	{
	}

	/// <summary>
	/// Marks a device property that parameter updates neither compare nor apply.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class ParametersUpdateIgnoreAttribute : Attribute
	{
	}
}
