/*
 * Pairs a setting id with a 64-bit integer value for the wire.
 */
namespace Prirorio.Network.DataContracts
{
    public class DeviceSettingsIntValue
    {
        public int Id;
        public long Value;
    }
}
