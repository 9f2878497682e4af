using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Prirorio.Model;
using Prirorio.ViewModels;
using Prirorio.ViewModels.PropertyEditor;
using Prirorio.ViewModels.RecordingTab;

namespace Prirorio.Services
{
    /// <summary>
    /// Builds the view models of device parameters, through the configured factory when there is
    /// one.
    /// </summary>
    public class DeviceParametersService : IDeviceParametersService
    {
        private readonly Configuration _configuration;

        public DeviceParametersService(Configuration configuration)
        {
            _configuration = configuration;
        }

        public DeviceSettingVm CreateSettingVm(IPrivateParametersContainer owner, DeviceParameterDefinition definition, Dictionary<int, object> deviceParameters, DeviceSettingBaseVm root, DeviceSettingBaseVm parent)
        {
            return _configuration.DeviceSettingVmFactory?.Create(owner, definition, deviceParameters, root, parent)
                   ?? new DeviceSettingVm((DeviceSettingsVm)owner, definition, deviceParameters, root, parent);
        }

        /// <summary>
        /// The first template the configured selectors give; null when none does.
        /// </summary>
        public DataTemplate SelectPropertyEditorTemplate(DeviceParameterDefinition definition)
        {
            return _configuration.PropertyEditors.Select(x => x.SelectPropertyEditorTemplate(definition)).FirstOrDefault(x => x != null);
        }
    }
}
