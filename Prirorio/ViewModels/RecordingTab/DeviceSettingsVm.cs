using System.Collections.Generic;
using System.Threading.Tasks;
using Prirorio.Model;
using Prirorio.Services;
using Prirorio.ViewModels.PropertyEditor;

namespace Prirorio.ViewModels.RecordingTab
{
    /// <summary>
    /// Settings of a device, whose parameters may be marked private: a private parameter is kept
    /// to this device rather than shared with its group.
    /// </summary>
    public class DeviceSettingsVm : DeviceSettingsBaseVm, IPrivateParametersContainer
    {
        private readonly HashSet<(DeviceId, int)> _privateParameters = new HashSet<(DeviceId, int)>();
        private readonly MachineManager _machineManager;
        private readonly IDeviceParametersService _deviceParametersService;
        private ICaptureDevice _device;

        public bool CanHavePrivateParameters { get; set; }

        public DeviceSettingsVm(MachineManager machineManager, IDeviceParametersService deviceParametersService)
        {
            _machineManager = machineManager;
            _deviceParametersService = deviceParametersService;
        }

        /// <summary>
        /// Shows the device's values; the tree is built anew only for another definition.
        /// </summary>
        public void Show(ICaptureDevice device)
        {
            var definition = device.Parameters.Definition;
            var settings = Equals(_device?.Parameters.Definition, definition) ? null : CreateSettingsTree(definition, null, null);
            _device = device;
            Load(settings, device.Parameters);
        }

        public void SetPrivate(DeviceParameterDefinition definition)
        {
            _privateParameters.Add((_device.Id, definition.Id));
        }

        public void UnsetPrivate(DeviceParameterDefinition definition)
        {
            _privateParameters.Remove((_device.Id, definition.Id));
        }

        public bool IsPrivate(DeviceParameterDefinition definition)
        {
            return _device != null && _privateParameters.Contains((_device.Id, definition.Id));
        }

        protected override DeviceSettingBaseVm CreateSetting(DeviceParameterDefinition definition, Dictionary<int, object> deviceParameters, DeviceSettingBaseVm root, DeviceSettingBaseVm parent)
        {
            return _deviceParametersService.CreateSettingVm(this, definition, deviceParameters, root, parent);
        }

        /// <summary>
        /// Text from an editor is read as the definition reads it; a value it does not take is not
        /// sent, and the sync puts the device's value back.
        /// </summary>
        protected override async Task<bool> OnSettingChanged(SettingChangedEventArgs e)
        {
            var definition = _device.Parameters.Definition.Find(e.Id.Id);
            if (!(e.Value is string text ? definition.TryParse(text, out var value) : definition.CoerceValue(e.Value, out value)))
                return true;

            if (IsPrivate(definition))
                await _machineManager.UpdateBasicSingle(_device, new[] { new KeyValuePair<int, object>(e.Id.Id, value) });
            else
                await _machineManager.UpdateBasicMultiple(_device, new[] { new KeyValuePair<DeviceParameterUpdateId, object>(e.Id, value) });
            return true;
        }

        protected override Task OnCommandExecuted(CommandExecutedEventArgs e)
        {
            return IsPrivate(_device.Parameters.Definition.Find(e.Id.Id))
                ? _machineManager.ExecuteActionSingle(_device, e.Id, e.Value)
                : _machineManager.ExecuteActionMultiple(_device, e.Id, e.Value);
        }

        protected override void Sync()
        {
            Load(null, _device.Parameters);
        }
    }
}
