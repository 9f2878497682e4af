namespace Prirorio.Network.DataContracts
{
    /// <summary>
    /// Sent as one UDP datagram holding the value as int32.
    /// </summary>
    public enum RecoverControlType
    {
        HardReset = 1,
        SoftReset,
        QuitSoftware
    }
}
