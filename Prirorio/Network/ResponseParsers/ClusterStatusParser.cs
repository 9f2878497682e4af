/*
 * Adds nothing to JsonResponseParser; it only fixes the result type to ClusterStatus.
 */
using Prirorio.Model;

namespace Prirorio.Network.ResponseParsers
{
    class ClusterStatusParser : JsonResponseParser<ClusterStatus>
    {
    }
}
