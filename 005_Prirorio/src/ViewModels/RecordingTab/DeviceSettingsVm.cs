using System.Collections.Generic;
using Prirorio.Model;
using Prirorio.ViewModels.PropertyEditor;

namespace Prirorio.ViewModels.RecordingTab
{
    /// <summary>
    /// Settings of a device, whose parameters may be marked private: a private parameter is kept
    /// to this device rather than shared with its group.
    /// </summary>
    public class DeviceSettingsVm : DeviceSettingsBaseVm, IPrivateParametersContainer
    {
        private readonly HashSet<int> _privateParameters = new HashSet<int>();

        public bool CanHavePrivateParameters { get; set; }

        public void SetPrivate(DeviceParameterDefinition definition)
        {
            _privateParameters.Add(definition.Id);
        }

        public void UnsetPrivate(DeviceParameterDefinition definition)
        {
            _privateParameters.Remove(definition.Id);
        }

        public bool IsPrivate(DeviceParameterDefinition definition)
        {
            return _privateParameters.Contains(definition.Id);
        }
    }
}
