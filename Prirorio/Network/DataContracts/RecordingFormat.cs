/*
 * Pairs a compression choice with a media container format.
 */
using Prirorio.Model;

namespace Prirorio.Network.DataContracts
{
    public struct RecordingFormat
    {
        public Compression Compression;
        public MediaContainerFormat Container;
    }
}
