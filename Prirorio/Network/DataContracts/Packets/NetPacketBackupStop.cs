/*
 * A command packet with no fields; its attribute alone selects the command.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.BackupStop, true, false)]
    public class NetPacketBackupStop
    {
    }
}
