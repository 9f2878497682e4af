/*
 * Read-only, countable set of capture devices that can also be read by index.
 */
namespace Prirorio.Services {
using System.Collections.Generic;
using Prirorio.Model;

public interface IDevicesCollection : IReadOnlyCollection<ICaptureDevice> {
    ICaptureDevice this[int index] { get; }
}
}
