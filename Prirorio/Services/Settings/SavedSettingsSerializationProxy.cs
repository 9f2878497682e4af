/*
 * Plain data classes for saving settings: a root object with a Version string and a list of camera
 * entries. Each camera entry holds ids, three display toggles, a parameter-definition hash and its
 * parameters as key/value pairs. Version defaults to "3.0" and every list starts empty.
 */
using System.Collections.Generic;

namespace Prirorio.Services.Settings
{
    public class SavedSettingsSerializationProxy
    {
        public string Version { get; set; } = "3.0";
        public List<CameraSerializationProxy> Cameras { get; } = new List<CameraSerializationProxy>();
    }

    public class DeviceParameterProxy
    {
        public int Key { get; set; }
        public object? Value { get; set; }

        /// <summary>
        /// The empty constructor lets the object be created first and have its properties set
        /// later.
        /// </summary>
        public DeviceParameterProxy() { }
        public DeviceParameterProxy(int key, object? value)
        {
            Key = key;
            Value = value;
        }
    }

    public class CameraSerializationProxy
    {
        public int Id { get; set; }
        public int LocalId { get; set; }
        public int MachineId { get; set; }
        public bool ShowZebra { get; set; }
        public bool FocusAssist { get; set; }
        public bool ShowEdges { get; set; }
        public int ParametersDefinitionHash { get; set; }
        public List<DeviceParameterProxy> CameraParameters { set; get; } = new List<DeviceParameterProxy>();
    }
}
