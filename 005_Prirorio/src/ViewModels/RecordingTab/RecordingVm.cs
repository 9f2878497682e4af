namespace Prirorio.ViewModels.RecordingTab
{
    /// <summary>
    /// The recording tab.
    /// </summary>
    public class RecordingVm
    {
    }
}
