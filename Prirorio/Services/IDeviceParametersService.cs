/*
 * Builds a DeviceSettingVm for one parameter definition. It takes the container that tracks
 * private parameters, the device's parameter values keyed by int, and the root and parent settings
 * view models that place the new view model in the tree.
 */
namespace Prirorio.Services {
using System.Collections.Generic;
using Prirorio.ViewModels;
using Prirorio.ViewModels.PropertyEditor;
using Prirorio.ViewModels.RecordingTab;
using Prirorio.Model;

public interface IDeviceParametersService {
    DeviceSettingVm CreateSettingVm(IPrivateParametersContainer owner,
                                                   DeviceParameterDefinition definition,
                                                   Dictionary<int, object> deviceParameters,
                                                   DeviceSettingBaseVm root,
                                                   DeviceSettingBaseVm parent);
}
}
