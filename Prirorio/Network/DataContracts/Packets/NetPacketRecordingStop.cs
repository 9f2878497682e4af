/*
 * Field-less command packet; its attribute alone identifies the command.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.RecordingStop, true, true)]
    public class NetPacketRecordingStop
    {
    }
}
