/*
 * Models one node of a device parameter tree: each node wraps a definition and reads or writes its
 * value in a dictionary shared across the tree, keyed by definition Id. Writes through Value and
 * commands run through ExecuteCommand raise their events on the node and then on the tree's root,
 * so an owner subscribes only to the root. SetValue and Find reach nodes by Id through a
 * depth-first walk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Prirorio.Annotations;
using Prirorio.Model;
using Prirorio.Services;
using Prism.Commands;

namespace Prirorio.ViewModels.PropertyEditor
{
    public class SettingChangedEventArgs
    {
        public readonly DeviceParameterUpdateId Id;
        public readonly object Value;

        public SettingChangedEventArgs(int id, int semanticId, object value)
        {
            Id = new DeviceParameterUpdateId(id, semanticId);
            Value = value;
        }
    }

    public class DeviceSettingBaseVm : INotifyPropertyChanged
    {
        /// <summary>
        /// Passed in rather than owned; nodes built by DeviceSettingsBaseVm all receive the same
        /// instance, so each node sees values written by the others.
        /// </summary>
        private readonly Dictionary<int, object> _deviceParameters;
        public DeviceParameterDefinition Definition { get; private set; }
        public DeviceSettingBaseVm Root { get; }
        public DeviceSettingBaseVm Parent { get; }

        public bool CanEdit => !Definition.IsReadOnly;

        public string Tooltip => string.IsNullOrWhiteSpace(Definition.Tooltip) ? null : Definition.Tooltip;

        public System.Collections.ObjectModel.ObservableCollection<DeviceSettingBaseVm> Children { get; } = new System.Collections.ObjectModel.ObservableCollection<DeviceSettingBaseVm>();

        public object Value
        {
            get
            {
                // Enum choices are stored by their Id; the editor picks among the definition's
                // values.
                _deviceParameters.TryGetValue(Definition.Id, out var value);
                // Stored values are converted to long and matched against each enum value's Id; an
                // Id with no match yields null.
                if (value != null && Definition is EnumDeviceParameterDefinition enumDefinition)
                    return enumDefinition.Values.FirstOrDefault(x => x.Id == Convert.ToInt64(value));
                return value;
            }
            set
            {
                // String definitions are not written here: the setter only raises PropertyChanged
                // and leaves the dictionary unchanged.
                if (Definition is StringDeviceParameterDefinition)
                {
                    OnPropertyChanged();
                    return;
                }
                if (value is DeviceParameterEnumValue enumValue)
                    value = enumValue.Id;

                // Reassigning the value already stored returns before any event, so no
                // SettingChanged or PropertyChanged is raised.
                if (_deviceParameters.TryGetValue(Definition.Id, out var curValue) && Equals(value, curValue))
                    return;

                // A null value is not stored and raises no SettingChanged, but PropertyChanged
                // still fires so the editor re-reads the old value.
                if (value != null)
                {
                    _deviceParameters[Definition.Id] = value;
                    OnSettingChanged(new SettingChangedEventArgs(Definition.Id, Definition.SemanticId, value));
                    Root.OnSettingChanged(new SettingChangedEventArgs(Definition.Id, Definition.SemanticId, value));
                }

                OnPropertyChanged();
            }
        }

        public ICommand ExecuteCommand { get; }

        public bool IsExpanded { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler<CommandExecutedEventArgs> CommandExecuted;

        public DeviceSettingBaseVm(DeviceParameterDefinition definition, Dictionary<int, object> deviceParameters, DeviceSettingBaseVm root, DeviceSettingBaseVm parent)
        {
            Parent = parent;
            IsExpanded = definition.ExpandByDefault && definition.Children.Count > 0;
            _deviceParameters = deviceParameters;
            // A null root makes this node the root of its own tree, so Root is never null.
            Root = root ?? this;
            Definition = definition;

            ExecuteCommand = new DelegateCommand<object>(OnCommandExecuted);
        }

        /// <summary>
        /// Returns true only when the read-only flag differs, letting the caller refresh the node's
        /// container; CanEdit reads Definition, so it follows the new definition.
        /// </summary>
        public bool UpdateDefinition(DeviceParameterDefinition definition)
        {
            var isReadOnlyChanged = definition.IsReadOnly != Definition.IsReadOnly;
            var isTooltipChanged = definition.Tooltip != Definition.Tooltip;

            Definition = definition;

            OnPropertyChanged(nameof(Definition));
            if (isTooltipChanged)
                OnPropertyChanged(nameof(Tooltip));

            return isReadOnlyChanged;
        }

        public DeviceSettingBaseVm Find(DeviceParameterDefinition definition)
        {
            // Matches by Id only and searches depth first, returning the first node found or null.
            if (Definition.Id == definition.Id) return this;

            foreach (var child in Children)
            {
                var res = child.Find(definition);

                if (res != null)
                    return res;
            }

            return null;
        }

        private void OnCommandExecuted(object value)
        {
            // A null command parameter is sent as the integer 0.
            var args = new CommandExecutedEventArgs(Definition.Id, Definition.SemanticId, value ?? 0);

            OnCommandExecuted(args);
            Root.OnCommandExecuted(args);
        }

        public bool SetValue(int key, object value)
        {
            // Nodes whose definition is exactly the base DeviceParameterDefinition type hold no
            // value and are passed over, but the search still goes on into their children.
            if (Definition.Id == key && Definition.GetType() != typeof(DeviceParameterDefinition))
            {
                Value = value;
                return true;
            }

            foreach (var child in Children)
            {
                // Stops at the first node that accepts the key, returning true even if the value
                // was unchanged.
                if (child.SetValue(key, value)) return true;
            }

            return false;
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnSettingChanged(SettingChangedEventArgs e)
        {
            SettingChanged?.Invoke(this, e);
        }

        protected virtual void OnCommandExecuted(CommandExecutedEventArgs e)
        {
            CommandExecuted?.Invoke(this, e);
        }
    }
}
