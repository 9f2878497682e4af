/*
 * A command packet with no fields; only its attribute gives it meaning.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.CalibrateMotionDetection, true, true)]
    public class NetPacketCalibrateMotionDetection
    {
    }
}
