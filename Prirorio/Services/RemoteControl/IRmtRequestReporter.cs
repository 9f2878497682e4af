namespace Prirorio.Services.RemoteControl
{
    /// <summary>
    /// Where a remote request handler reports why the request failed.
    /// </summary>
    public interface IRmtRequestReporter
    {
        void Report(string message, string details);
    }
}
