/*
 * Notification body listing device parameter definitions with their current values.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    public class NetNotificationSettingUpdated
    {
        public DeviceParametersDefinitionWithValues[] Definitions;
    }
}
