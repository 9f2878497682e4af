/*
 * Keeps user settings as a key-to-object dictionary, loaded lazily from a XAML file and written
 * back through short-lived writers. Every read or edit first loads the file under a lock on the
 * dictionary. A writer gathers sets and removals and applies them together when it is disposed.
 * Configuration properties marked CanOverride are stored under prefixed keys.
 * InitializeConfiguration snapshots the given config as defaults and then applies the stored
 * overrides; the save and reset methods use the config it stored, so it must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Prirorio.Model;
using NLog;

namespace Prirorio.Services.Settings;

public class ConfigurationService : IConfigurationService
{
    private readonly Dictionary<string, object> _settings = new Dictionary<string, object>();
    private Configuration _defaultConfigValues;
    private Configuration _currentConfig;
    private bool _isLoaded;
    private bool _isUnreadable;
    private readonly string _configurationPath;
    private string _appConfigPath;

    public ConfigurationService()
    {
        _defaultConfigValues = new Configuration();
        // CommonApplicationData is machine-wide, so every user of the machine shares this one
        // settings file.
        _configurationPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/BRANELOR/Config/Client/user.settings";
    }

    private static string GetOverridePropertyName(string configPropName)
    {
        // A property named Foo, for example, is stored under ConfigurationOverride_Foo.
        return "ConfigurationOverride_" + configPropName;
    }

    public void InitializeConfiguration(Configuration config)
    {
        _currentConfig = config;
        // The snapshot is taken before overrides are applied, so the defaults are the caller's
        // values and not the user's stored ones.
        CopyOverridableConfigurationValues(_currentConfig, _defaultConfigValues);

        foreach (PropertyInfo prop in typeof(Configuration).GetProperties().Where(
                     prop => Attribute.IsDefined(prop, typeof(CanOverrideAttribute))))
        {
            // A stored value is applied only when its runtime type is exactly the property type.
            // An int stored for a long property, or a null, leaves the property as given.
            if (TryGetValue(GetOverridePropertyName(prop.Name), out object value))
                if (value != null && value.GetType() == prop.PropertyType)
                    prop.SetValue(config, value);
        }
    }

    public void SaveUserConfigOverride()
    {
        using IConfigurationWriter writer = Edit();
        // Every overridable property is written, even one equal to its default; the writer saves
        // once, when it is disposed at the end of the method.
        foreach (var prop in typeof(Configuration).GetProperties().Where(
                     prop => Attribute.IsDefined(prop, typeof(CanOverrideAttribute))))
            writer.SetValue(GetOverridePropertyName(prop.Name), prop.GetValue(_currentConfig));
    }

    public void ResetConfigToDefault()
    {
        // The in-memory config is restored first; the override keys leave the file when the writer
        // is disposed.
        CopyOverridableConfigurationValues(_defaultConfigValues, _currentConfig);

        using IConfigurationWriter writer = Edit();
        foreach (PropertyInfo prop in typeof(Configuration).GetProperties().Where(
                     prop => Attribute.IsDefined(prop, typeof(CanOverrideAttribute))))
            writer.RemoveValue(GetOverridePropertyName(prop.Name));
    }

    private void CopyOverridableConfigurationValues(Configuration referenceValues, Configuration targetValues)
    {
        var changableConfigs = typeof(Configuration).GetProperties().Where(
            prop => Attribute.IsDefined(prop, typeof(CanOverrideAttribute)));
        foreach (PropertyInfo prop in changableConfigs)
        {
            var value = prop.GetValue(referenceValues);
            prop.SetValue(targetValues, value);
        }
    }

    public void SetAppConfigPath(string appConfigPath)
    {
        // Null becomes an empty string, so GetAppConfigPath returns null only before this is first
        // called.
        _appConfigPath = appConfigPath ?? string.Empty;
    }

    public string GetAppConfigPath()
    {
        return _appConfigPath;
    }

    public IConfigurationWriter Edit()
    {
        lock (_settings)
        {
            LoadConfigurationFile();
            // Loading first means the writer's later save merges its changes into the stored
            // settings instead of replacing them.
            return new ConfigurationWriter(this);
        }
    }

    public bool TryGetValue(string key, out object value)
    {
        lock (_settings)
        {
            LoadConfigurationFile();
            return _settings.TryGetValue(key, out value);
        }
    }

    public T GetValue<T>(string key, T def = default)
    {
        if (!TryGetValue(key, out var value))
            return def;

        // The stored object is cast directly: a missing key gives def, but a value of another type
        // throws InvalidCastException.
        return (T)value;
    }

    public T[] GetValues<T>(string key)
    {
        if (!TryGetValue(key, out var value))
            return Array.Empty<T>();

        // Matches SetValues, which always stores an array.
        return (T[])value;
    }

    private void LoadConfigurationFile()
    {
        // _isLoaded is set only after a successful parse, so a missing or unparsable file is tried
        // again on every access.
        if (_isLoaded)
            return;

        // Each attempt starts empty; when no file exists, the settings stay empty.
        _settings.Clear();
        _isUnreadable = false;

        if (!File.Exists(_configurationPath))
            return;

        try
        {
            object savedSettings = System.Xaml.XamlServices.Load(_configurationPath);

            // The older proxy format carries only cameras, kept under the Cameras key. Saving
            // always writes the V1 form, so an older file is replaced on the first save.
            if (savedSettings is SavedSettingsSerializationProxy proxy)
                ParseConfigurationFileOld(proxy);
            else if (savedSettings is UserSettingsV1 settings)
                ParseConfigurationFileV1(settings);
            else
                throw new Exception("Unknown configuration file format: " + (savedSettings?.GetType().ToString() ?? "<null>"));

            _isLoaded = true;
        }
        catch (Exception ex)
        {
            // A file that is locked or cannot be read is not overwritten by a save (SaveSettings).
            _isUnreadable = ex is IOException || ex is UnauthorizedAccessException;
            Logger.Error(ex, "Failed to read saved settings");
        }
    }

    private void SaveSettings(Dictionary<string, object> updated, HashSet<string> deleted)
    {
        lock (_settings)
        {
            // A file that could not be read is read again, as it may have been locked only briefly;
            // one still unreadable keeps its other settings rather than being overwritten with the
            // changed ones.
            if (_isUnreadable)
                LoadConfigurationFile();
            if (_isUnreadable)
            {
                Logger.Error("User settings not saved: the saved settings could not be read");
                return;
            }

            // The writer never holds a key in both sets, so the two loops cannot conflict.
            foreach (string key in deleted)
            {
                _settings.Remove(key);
            }

            foreach (var kvp in updated)
            {
                _settings[kvp.Key] = kvp.Value;
            }

            try
            {
                string dir = Path.GetDirectoryName(_configurationPath);
                // GetDirectoryName can return null or empty for a root path; the folder is created
                // only when there is one.
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                System.Xaml.XamlServices.Save(_configurationPath, new UserSettingsV1(_settings));
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, and the in-memory settings keep the
                // changes.
                Logger.Error(ex, "Failed to save user settings");
            }
        }
    }

    private void ParseConfigurationFileV1(UserSettingsV1 settings)
    {
        foreach (var kvp in settings.Values)
        {
            _settings[kvp.Key] = kvp.Value;
        }
    }

    private void ParseConfigurationFileOld(SavedSettingsSerializationProxy settings)
    {
        _settings["Cameras"] = settings.Cameras;
    }

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public class ConfigurationWriter : IConfigurationWriter
    {
        private readonly ConfigurationService _configurationService;
        private readonly Dictionary<string, object> _updated = new Dictionary<string, object>();
        private readonly HashSet<string> _deleted = new HashSet<string>();

        public ConfigurationWriter(ConfigurationService configurationService)
        {
            _configurationService = configurationService;
        }

        public void SetValue(string key, object value)
        {
            // Setting a key cancels an earlier removal in the same writer, and RemoveValue does
            // the reverse, so the last call for a key wins.
            _updated[key] = value;
            _deleted.Remove(key);
        }

        public void SetValues<T>(string key, IEnumerable<T> values)
        {
            // The values are copied to an array at once, so later changes to the source sequence
            // are not saved.
            _updated[key] = values.ToArray();
            _deleted.Remove(key);
        }

        public void RemoveValue(string key)
        {
            _deleted.Add(key);
            _updated.Remove(key);
        }

        public void Dispose()
        {
            // A writer with no changes leaves the file untouched.
            if (_deleted.Count > 0 || _updated.Count > 0)
                _configurationService.SaveSettings(_updated, _deleted);
        }
    }
}
