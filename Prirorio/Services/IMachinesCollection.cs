/*
 * Read-only, countable set of machines that can also be read by index.
 */
namespace Prirorio.Services {
using System.Collections.Generic;
using Prirorio.Model;

public interface IMachinesCollection : IReadOnlyCollection<Machine> {
    Machine this[int index] { get; }
}
}
