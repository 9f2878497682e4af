/*
 * Builds and hosts a tree of DeviceSettingBaseVm nodes over one parameter dictionary it owns, and
 * relays the tree's events to overridable hooks. Subclasses build the tree with
 * CreateSettingsTree, hand it to Load with initial values, and may later refresh definitions with
 * UpdateDefinition or rebuild one subtree with ReloadSetting. Setting changes and commands from
 * the root reach OnSettingChanged and OnCommandExecuted, after which Sync may run; the base hooks
 * do nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Prirorio.Annotations;
using Prirorio.Model;
using Prirorio.Services;
using NLog;

namespace Prirorio.ViewModels.PropertyEditor
{
    public class CommandExecutedEventArgs
    {
        public readonly DeviceParameterUpdateId Id;
        public readonly object Value;

        public CommandExecutedEventArgs(int id, int semanticId, object value)
        {
            Id = new DeviceParameterUpdateId(id, semanticId);
            Value = value;
        }
    }

    public class DeviceSettingsBaseVm : INotifyPropertyChanged
    {
        private readonly Dictionary<int, object> _parameterValues = new Dictionary<int, object>();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Exposes the root's children, so the root node itself is not part of this list; null
        /// until Load receives a tree.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<DeviceSettingBaseVm> Settings => _settings?.Children;
        private DeviceSettingBaseVm _settings;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void Load(DeviceSettingBaseVm settings, DeviceParameters parameters)
        {
            if (_settings != null)
            {
                _settings.SettingChanged -= SettingsOnSettingChanged;
                _settings.CommandExecuted -= SettingsOnCommandExecuted;
            }

            // A null argument keeps the current tree and only re-applies the parameter values to
            // it.
            if (settings != null)
            {
                _settings = settings;
                OnPropertyChanged("Settings");
            }

            if (_settings == null) return;

            // Values are pushed before the handlers are reattached, so the SettingChanged events
            // these writes raise do not reach OnSettingChanged.
            foreach (var kvp in parameters)
            {
                _settings.SetValue(kvp.Key, kvp.Value);
            }

            _settings.SettingChanged += SettingsOnSettingChanged;
            _settings.CommandExecuted += SettingsOnCommandExecuted;
        }

        protected virtual DeviceSettingBaseVm CreateSetting(DeviceParameterDefinition definition, Dictionary<int, object> deviceParameters, DeviceSettingBaseVm root, DeviceSettingBaseVm parent)
        {
            return new DeviceSettingBaseVm(definition, deviceParameters, root, parent);
        }

        protected void UpdateDefinition(DeviceParameterDefinition definition)
        {
            UpdateDefinition(_settings, definition);
        }

        /// <summary>
        /// Walks the new definition and the existing tree side by side by child index, so at each
        /// level the tree needs at least as many children as the definition.
        /// </summary>
        private void UpdateDefinition(DeviceSettingBaseVm root, DeviceParameterDefinition definition)
        {
            for (var i = 0; i < definition.Children.Count; i++)
            {
                if (root.Children[i].UpdateDefinition(definition.Children[i]))
                {
                    var item = root.Children[i];
                    // Setting the slot to null and back raises two Replace notifications on the
                    // collection, so bound views see the item replaced and can pick up its new
                    // read-only state.
                    root.Children[i] = null;
                    root.Children[i] = item;
                }

                UpdateDefinition(root.Children[i], definition.Children[i]);
            }
        }

        protected DeviceSettingBaseVm CreateSettingsTree(DeviceParameterDefinition definition, DeviceSettingBaseVm root, DeviceSettingBaseVm parent)
        {
            if (root != null) return CreateSettingsTreeInt(definition, root, parent);

            // A null root argument makes the new node its own Root; all its descendants get that
            // node as Root.
            root = CreateSetting(definition, _parameterValues, null, parent);

            foreach (var childDefinition in definition.Children)
            {
                var child = CreateSettingsTreeInt(childDefinition, root, root);
                root.Children.Add(child);
            }

            return root;
        }

        protected DeviceSettingBaseVm CreateSettingsTreeInt(DeviceParameterDefinition definition, DeviceSettingBaseVm root, DeviceSettingBaseVm parent)
        {
            var setting = CreateSetting(definition, _parameterValues, root, parent);

            foreach (var childDefinition in definition.Children)
            {
                var child = CreateSettingsTreeInt(childDefinition, root, setting);
                setting.Children.Add(child);
            }

            return setting;
        }

        protected void ReloadSetting(DeviceParameterDefinition definition, object newValue)
        {
            var setting = _settings.Find(definition);

            if (setting == null) return;

            // The value is stored before the rebuild so the new node reads it, and it raises no
            // SettingChanged since no Value setter runs.
            _parameterValues[setting.Definition.Id] = newValue;

            // The found node must have a Parent; the rebuilt subtree keeps the old Root, so its
            // events still reach this object.
            setting.Parent.Children[setting.Parent.Children.IndexOf(setting)] =
                CreateSettingsTree(definition, setting.Root, setting.Parent);
        }

        protected virtual Task OnCommandExecuted(CommandExecutedEventArgs args)
        {
            return Task.FromResult<object>(null);
        }

        /// <summary>
        /// Failures are logged rather than thrown, since an async void handler has no caller to
        /// receive them; Sync runs whether or not the command succeeded.
        /// </summary>
        private async void SettingsOnCommandExecuted(object sender, CommandExecutedEventArgs e)
        {
            try
            {
                await OnCommandExecuted(e);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Failed to execute device action");
            }

            Sync();
        }

        private async void SettingsOnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            try
            {
                // Sync is skipped only when the hook returns false; a thrown exception is logged
                // and still leads to Sync.
                if (!await OnSettingChanged(e))
                    return;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Failed to update settings");
            }

            Sync();
        }

        protected virtual void Sync()
        {
        }

        /// <summary>
        /// The base returns false, so without an override setting changes never trigger Sync.
        /// </summary>
        protected virtual Task<bool> OnSettingChanged(SettingChangedEventArgs settingChangedEventArgs)
        {
            return Task.FromResult(false);
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
