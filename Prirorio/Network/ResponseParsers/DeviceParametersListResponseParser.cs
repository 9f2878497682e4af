/*
 * Reads a JSON array of parameter definitions with their default values and makes them usable.
 * Each definition is replaced by what the context's ProcessDeviceParameterDefinition returns, and
 * the raw default values are then turned into typed values against it. Decode is also used by the
 * settings-updated notification parser.
 */
using Prirorio.Network.DataContracts;
using Prirorio.Model;

namespace Prirorio.Network.ResponseParsers
{
    class DeviceParametersListResponseParser : IResponseParser
    {
        public object Parse(byte[] readBuffer, uint headerBodySize, object currentCommand, INetSerializationContext serializationContext)
        {
            return Decode(SerializationUtils.FromJson<DeviceParametersDefinitionWithValues[]>(readBuffer, serializationContext), serializationContext);
        }

        /// <summary>
        /// Lets the context process each received definition, then decodes the values with it.
        /// </summary>
        internal static DeviceParametersDefinitionWithValues[] Decode(DeviceParametersDefinitionWithValues[] items, INetSerializationContext serializationContext)
        {
            foreach (var item in items)
            {
                // This must come before DecodeValues, which looks each parameter's type up in the
                // definition; the received definition object is not kept.
                item.Definition = serializationContext.ProcessDeviceParameterDefinition(item.Definition);
                SerializationUtils.DecodeValues(item.DefaultValues, item.Definition);
            }
            return items;
        }
    }
}
