/*
 * Passed to IPreviewManager.StartPreview and returns an integer downscale value.
 */
namespace Prirorio.Services {
public interface IScaleSelector {
    int ComputeDownScale();
}
}
