namespace Prirorio.Network.DataContracts
{
    /// <summary>
    /// The settings of one device (or configuration node); Settings holds DeviceSettingsIntValue
    /// and DeviceSettingsDoubleValue entries.
    /// </summary>
    public class DeviceSettings
    {
        public int Id;
        public int Count;
        public object[] Settings;
    }
}
