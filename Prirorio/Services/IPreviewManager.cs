namespace Prirorio.Services {
using System.Threading.Tasks;
using Prirorio.Model;

/// <summary>
/// A service that manages preview streams
/// </summary>
public interface IPreviewManager {
    /// <summary>
    /// Requests the preview
    /// </summary>
    IPreviewToken StartPreview(DeviceId cameraId, IScaleSelector scaleSelector, uint caps);

    /// <summary>
    /// Forcifully stops the preview
    /// </summary>
    void StopPreview(IPreviewToken token);

    /// <summary>
    /// Forcifully stops all previews
    /// </summary>
    Task StopPreview(ICommunicationSession connection);
    /// <summary>
    /// Performs the action potentially turning on the preview
    /// </summary>
    Task WithPreivew(System.Func<ICommunicationSession,Task> action);

    /// <summary>
    /// Completes the lifecycle of activated non-exclusive previews
    /// </summary>
    Task PausePreview();

    /// <summary>
    /// Returns to default state of non-exclusive preview
    /// </summary>
    Task ResumePreview();

    /// <summary>
    /// Call to inform the manager that the frame buffer settings may have changed
    /// </summary>
    void UpdateStreams();
}
}
