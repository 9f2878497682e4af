/*
 * Wire form of a three-component vector using single-precision floats.
 */
namespace Prirorio.Network.DataContracts
{
    public struct NetVector3D
    {
        public float X;
        public float Y;
        public float Z;
    }
}
