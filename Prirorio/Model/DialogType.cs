/*
 * Dialog kinds; Error is the zero value, so a default instance means Error.
 */
namespace Prirorio.Model
{
	public enum DialogType
	{
		Error,
		Question,
		Notification,
		Modal,
		NotDecided
	}
}
