/*
 * Wire layout of a device's place: direction, location and rotation, all as floats.
 */
namespace Prirorio.Network.DataContracts
{
    public struct DevicePosition
    {
        public NetVector3D Direction;
        public NetVector3D Location;
        public float Rotation;
    }
}
