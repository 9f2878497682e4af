/*
 * Carries a message of type T, a ClusterError, or both; a field that no constructor argument sets
 * keeps its default value.
 */
using Prirorio.Model;

namespace Prirorio.Network
{
    internal class AsyncMessage<T>
    {
        public readonly ClusterError Error;
        public readonly T Message;

        public AsyncMessage(T message)
        {
            Message = message;
        }

        public AsyncMessage(ClusterError error)
        {
            Error = error;
        }

        public AsyncMessage(T message, ClusterError error)
        {
            Error = error;
            Message = message;
        }
    }
}
