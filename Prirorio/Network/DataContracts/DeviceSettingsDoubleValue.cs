/*
 * Pairs a setting id with a double value for the wire.
 */
namespace Prirorio.Network.DataContracts
{
    public class DeviceSettingsDoubleValue
    {
        public int Id;
        public double Value;
    }
}
