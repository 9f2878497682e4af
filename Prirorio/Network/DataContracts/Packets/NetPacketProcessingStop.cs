/*
 * Field-less command packet; the attribute alone names the command.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.ProcessingStop, true, false)]
    public class NetPacketProcessingStop
    {
    }
}
