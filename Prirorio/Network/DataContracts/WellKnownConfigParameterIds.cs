namespace Prirorio.Network.DataContracts
{
    /// <summary>
    /// Ids of system-configuration parameters the client reads. GlobalLogLevels holds the server's
    /// log level in bits 8 to 11.
    /// </summary>
    public static class WellKnownConfigParameterIds
    {
        public const int GlobalLogLevels = 1;
    }
}
