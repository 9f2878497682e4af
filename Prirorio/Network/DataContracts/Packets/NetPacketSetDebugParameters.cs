/*
 * Command packet setting the log level as an unsigned number.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.SetDebugParameters, true, false)]
    public class NetPacketSetDebugParameters
    {
        public uint LogLevel;
    }
}
