namespace Prirorio.Services.RemoteControl.Requests
{
    /// <summary>
    /// The outcome of one camera parameter change.
    /// </summary>
    public class ChangeCameraParameterStatus
    {
    }
}
