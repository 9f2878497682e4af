using System;

namespace Prirorio.Network.DataContracts
{
    /// <summary>
    /// Gives a request packet its code; without a reply the sender does not wait, and a long
    /// operation waits LongOperationTimeout instead of OperationTimeout.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class NetCommandAttribute : Attribute
    {
        public NetCommand Command { get; }
        public bool HasReply { get; }
        public bool LongOperation { get; }

        public NetCommandAttribute(NetCommand command, bool hasReply, bool longOperation)
        {
            Command = command;
            HasReply = hasReply;
            LongOperation = longOperation;
        }
    }
}
