/*
 * Lists the image compression kinds, from uncompressed to H.264/H.265 video codecs.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    public enum ImageCompressions
    {
        /// <summary>
        /// Value 0, so an unset field defaults to this.
        /// </summary>
        Uncomressed,
        Lossless,
        Jpeg,
        Jpeg2000,
        H264,
        H265
    }
}
