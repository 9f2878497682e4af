using System;

namespace Prirorio.Network.DataContracts
{
    /// <summary>
    /// Stream capability bits, passed through from the caller as they are.
    /// </summary>
    [Flags]
    public enum StreamFlags : uint
    {
    }
}
