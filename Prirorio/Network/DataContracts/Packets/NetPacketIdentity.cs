/*
 * Command packet that SendIdentity fills with a client name and assembly version.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.Identity, false, false)]
    public class NetPacketIdentity
    {
        public string Client;
        public string Version;
    }
}
