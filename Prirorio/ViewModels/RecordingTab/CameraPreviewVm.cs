using System;
using Prirorio.Model;
using Prirorio.Services;
using Prism.Events;

namespace Prirorio.ViewModels.RecordingTab
{
    /// <summary>
    /// The live preview of one camera, requested for as long as this lives.
    /// </summary>
    public class CameraPreviewVm : IScaleSelector, IDisposable
    {
        private readonly IPreviewManager _previewManager;
        private readonly IPreviewToken _previewToken;

        public Camera Camera { get; }

        public VideoStreamInfo Stream { get; }

        public CameraPreviewVm(Camera camera, IPreviewManager previewManager, IEventAggregator playbackEvents)
        {
            Camera = camera;
            _previewManager = previewManager;
            _previewToken = previewManager.StartPreview(camera.Id, this, 0);
            Stream = new VideoStreamInfo(camera.Id, _previewToken.StreamId, camera.Position?.Rotation ?? 0, playbackEvents);
        }

        /// <summary>
        /// Previews come at the camera's full size.
        /// </summary>
        public int ComputeDownScale()
        {
            return 1;
        }

        public void Dispose()
        {
            _previewManager.StopPreview(_previewToken);
            Stream.Dispose();
        }
    }
}
