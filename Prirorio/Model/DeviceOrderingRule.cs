/*
 * An enum with no named members, so only its default zero value can be written without a cast.
 */
namespace Prirorio.Model
{
	public enum DeviceOrderingRule
	{
	}
}
