/*
 * Extends a settings node with a per-parameter private flag whose state is kept by the owning
 * DeviceSettingsVm; the node only forwards reads and writes to it.
 */
using System.Collections.Generic;
using Prirorio.Model;
using Prirorio.Services;
using Prirorio.ViewModels.PropertyEditor;

namespace Prirorio.ViewModels.RecordingTab
{
    public class DeviceSettingVm : DeviceSettingBaseVm
    {
        private readonly DeviceSettingsVm _owner;

        /// <summary>
        /// Requires the definition's IsPrivate flag, an editable node and the owner's
        /// CanHavePrivateParameters.
        /// </summary>
        public bool CanBePrivate => Definition.IsPrivate && CanEdit && _owner.CanHavePrivateParameters;

        public bool IsPrivate
        {
            get => _owner.IsPrivate(Definition);
            set
            {
                if (value)
                    _owner.SetPrivate(Definition);
                else
                    _owner.UnsetPrivate(Definition);
            }
        }

        public DeviceSettingVm(DeviceSettingsVm owner, DeviceParameterDefinition definition, Dictionary<int, object> deviceParameters, DeviceSettingBaseVm root, DeviceSettingBaseVm parent) : base(definition, deviceParameters, root, parent)
        {
            _owner = owner;
        }

        public void UpdateCanBePrivate()
        {
            OnPropertyChanged("CanBePrivate");

            // Children that are not DeviceSettingVm are skipped together with their subtrees.
            foreach (DeviceSettingBaseVm child in Children)
            {
                if (child is DeviceSettingVm childDs)
                {
                    childDs.UpdateCanBePrivate();
                }
            }
        }
    }
}
