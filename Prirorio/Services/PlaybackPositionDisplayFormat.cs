namespace Prirorio.Services
{
    /// <summary>
    /// How a playback position is shown.
    /// </summary>
    public enum PlaybackPositionDisplayFormat
    {
    }
}
