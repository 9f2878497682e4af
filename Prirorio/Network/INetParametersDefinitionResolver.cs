using Prirorio.Model;

namespace Prirorio.Network
{
    /// <summary>
    /// Lets a reply parser find the definition of each returned parameter value.
    /// </summary>
    public interface INetParametersDefinitionResolver
    {
        DeviceParameterDefinition GetDefinition(DeviceId deviceId);
    }
}
