/*
 * Lists the three tabs that a tab switch can select.
 */
namespace Prirorio.Services.RemoteControl.Requests
{
    public enum SwitchTabType
    {
        Recording,
        MediaManager,
        System
    }
}
