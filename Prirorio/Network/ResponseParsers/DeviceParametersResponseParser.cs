/*
 * Parses the cluster's answer to a parameter-setting or deferred-settings request into a list of
 * per-device responses whose raw numeric values are turned into typed ones.
 */
using System.Collections.Generic;
using Prirorio.Network.DataContracts.Packets;
using Prirorio.Model;

namespace Prirorio.Network.ResponseParsers
{
    /// <summary>
    /// Values are decoded with the definitions the request's resolver gives for each device.
    /// </summary>
    class DeviceParametersResponseParser : IResponseParser
    {
        public object Parse(byte[] readBuffer, uint headerBodySize, object currentCommand, INetSerializationContext serializationContext)
        {
            // The resolver comes from whichever of the two request packets is current. For any
            // other command it is null, and DecodeValues then leaves every value as it was read.
            var resolver = (currentCommand as NetPacketDeviceParametersSet)?.DefinitionResolver ??
                           (currentCommand as NetPacketApplyDeferredSettings)?.DefinitionResolver;
            var responses = SerializationUtils.FromJson<List<NetPacketResponseDeviceParameters>>(readBuffer, serializationContext);
            foreach (var response in responses)
                SerializationUtils.DecodeValues(response.Parameters, resolver?.GetDefinition(response.DeviceId));
            return responses;
        }
    }
}
