/*
 * Only fixes the JsonResponseParser result type to an array of NetMediaList.
 */
using Prirorio.Network.DataContracts;

namespace Prirorio.Network.ResponseParsers
{
    class MediaListResponseParser : JsonResponseParser<NetMediaList[]>
    {
    }
}
