namespace Prirorio.ViewModels {
using System.Collections.Generic;
using PropertyEditor;
using RecordingTab;
using System.Windows;
using System.Windows.Controls;
using Prirorio.Model;

/// <summary>
/// This is a factory interface since DeviceSettingsVm needs access to the enclosing - factory class
/// which contains the creation function itself
/// </summary>
public interface IDeviceSettingVmFactory {
    /// <summary>
    /// Same arguments as the parameter service's CreateSettingVm; root and parent place the new
    /// view model in the tree.
    /// </summary>
    DeviceSettingVm Create(IPrivateParametersContainer owner,
                  DeviceParameterDefinition definition,
                  Dictionary<int, object> deviceParameters,
                  DeviceSettingBaseVm root,
                  DeviceSettingBaseVm parent);
}
}
