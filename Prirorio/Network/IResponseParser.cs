using Prirorio.Model;

namespace Prirorio.Network
{
    /// <summary>
    /// Decodes one reply or notification body (at offset 0 of readBuffer); currentCommand is the
    /// request waiting for the reply, or null for a notification.
    /// </summary>
    interface IResponseParser
    {
        object Parse(byte[] readBuffer, uint headerBodySize, object currentCommand, INetSerializationContext serializationContext);
    }
}
