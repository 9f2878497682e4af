namespace Prirorio.ViewModels.MediaManagementTab
{
    /// <summary>
    /// The media manager tab.
    /// </summary>
    public class MediaManagementVm
    {
    }
}
