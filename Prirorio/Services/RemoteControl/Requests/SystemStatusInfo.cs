/*
 * Holds a ready flag and the last exception, with no JSON attributes.
 */
using System;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class SystemStatusInfo
    {
        public bool IsReady { get; set; }
        public Exception LastError { get; set; }
    }
}
