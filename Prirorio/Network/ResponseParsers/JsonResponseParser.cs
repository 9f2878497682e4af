using Prirorio.Model;

namespace Prirorio.Network.ResponseParsers
{
    /// <summary>
    /// Reads a body that is the JSON of T as it is.
    /// </summary>
    class JsonResponseParser<T> : IResponseParser
    {
        public object Parse(byte[] readBuffer, uint headerBodySize, object currentCommand, INetSerializationContext serializationContext)
        {
            return SerializationUtils.FromJson<T>(readBuffer, serializationContext);
        }
    }
}
