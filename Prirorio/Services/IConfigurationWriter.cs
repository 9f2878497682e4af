using System;
using System.Collections.Generic;

namespace Prirorio.Services {
/// <summary>
/// Editing session; dispose it to end the session.
/// </summary>
public interface IConfigurationWriter : IDisposable {

    /// <summary>
    /// Write a value
    /// </summary>
    void SetValue(string key, object value);

    /// <summary>
    /// Write a list of values
    /// </summary>
    void SetValues<T>(string key, IEnumerable<T> values);

    /// <summary>
    /// Removes a specific configuration value
    /// </summary>
    void RemoveValue(string key);
}
}
