using System.Runtime.InteropServices;

namespace Prirorio.Network.DataContracts.Packets
{
    /// <summary>
    /// Discovery datagram on UDP 5556: the client broadcasts a request, the manager answers with a
    /// reply naming its cluster.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct PacketDiscovery
    {
        public const uint Signature = 0x50524344;
        public const uint Request = 0;
        public const uint Reply = 1;

        public static readonly int Size = Marshal.SizeOf(typeof(PacketDiscovery));

        public uint Magic;
        public uint Kind;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ClusterName;

        public bool IsValid => Magic == Signature && Kind == Reply;

        public void Initialize()
        {
            Magic = Signature;
            Kind = Request;
            ClusterName = "";
        }
    }
}
