/*
 * Command packet switching camera power on or off.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.SetCameraPowerState, true, true)]
    public class NetPacketSetCameraPowerState
    {
        public bool IsPowered;
    }
}
