namespace Prirorio.Services {
/// <summary>
/// Service that allows to read/edit configuration
/// </summary>
public interface IConfigurationService {
    /// <summary>
    /// Path of the file the service reads configuration from.
    /// </summary>
    string GetAppConfigPath();

    /// <summary>
    /// Creates a new editing session
    /// </summary>
    IConfigurationWriter Edit();

    /// <summary>
    /// Value read
    /// </summary>
    bool TryGetValue(string key, out object value);

    /// <summary>
    /// Value read
    /// </summary>
    T GetValue<T>(string key, T def = default(T));

    /// <summary>
    /// Read a list of values
    /// </summary>
    T[] GetValues<T>(string key);
}
}
