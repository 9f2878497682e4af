/*
 * A command packet without fields; its attribute alone names the command.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.TriggerRecording, true, false)]
    public class NetPacketTriggerRecording
    {
    }
}
