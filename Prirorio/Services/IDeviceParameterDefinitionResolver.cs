namespace Prirorio.Services {
using Prirorio.Model;

/// <summary>
/// Provides cached parameter definitions for known device types during serialization. 
/// </summary>
public interface IDeviceParameterDefinitionResolver {
    /// <summary>
    /// Looks up the parameter definition for the device with this id.
    /// </summary>
    DeviceParameterDefinition GetParametersDefinition(DeviceId deviceId);
}
}
