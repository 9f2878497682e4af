using System.Collections.Generic;
using Prirorio.Model;

namespace Prirorio.Network.DataContracts
{
    /// <summary>
    /// One device's parameter definition with its current values; values travel as numbers and
    /// are turned back into the definition's types when read.
    /// </summary>
    public class DeviceParametersDefinitionWithValues
    {
        public DeviceId DeviceId;
        public DeviceParameterDefinition Definition;
        public Dictionary<int, object> DefaultValues = new Dictionary<int, object>();
    }
}
