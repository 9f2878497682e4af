/*
 * Marks parameter definitions as private, unmarks them and tests them, and tells whether it can
 * hold private parameters at all.
 */
namespace Prirorio.ViewModels {
using Prirorio.Model;

public interface IPrivateParametersContainer {
    bool CanHavePrivateParameters { get; }
    void SetPrivate(DeviceParameterDefinition definition);
    void UnsetPrivate(DeviceParameterDefinition definition);
    bool IsPrivate(DeviceParameterDefinition definition);
}
}
