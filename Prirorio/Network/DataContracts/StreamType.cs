/*
 * Stream kinds; Live is another name for Video, so both are zero.
 */
namespace Prirorio.Network.DataContracts
{
    public enum StreamType
    {
        Video = 0,
        Live = Video,
        Telemetery = 1
    }
}
