namespace Prirorio.Services {
/// <summary>
/// A token that is returned to the user.
/// </summary>
public interface IPreviewToken {
    /// <summary>
    /// Stream id of the preview this token refers to.
    /// </summary>
    ulong StreamId { get; }
}
}
