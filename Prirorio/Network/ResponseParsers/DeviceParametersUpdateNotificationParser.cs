using Prirorio.Network.DataContracts.Packets;
using Prirorio.Model;

namespace Prirorio.Network.ResponseParsers
{
    /// <summary>
    /// Parses a settings-updated notification and decodes the definitions it carries in place, so
    /// it comes back with processed definitions and typed default values.
    /// </summary>
    class DeviceParametersUpdateNotificationParser : IResponseParser
    {
        public object Parse(byte[] readBuffer, uint headerBodySize, object currentCommand, INetSerializationContext serializationContext)
        {
            var notification = SerializationUtils.FromJson<NetNotificationSettingUpdated>(readBuffer, serializationContext);
            // Decode changes the array's items themselves, so its return value is not needed here.
            DeviceParametersListResponseParser.Decode(notification.Definitions, serializationContext);
            return notification;
        }
    }
}
