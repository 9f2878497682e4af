namespace Prirorio.ViewModels.SystemTab
{
    /// <summary>
    /// The system tab.
    /// </summary>
    public class SystemVm
    {
    }
}
