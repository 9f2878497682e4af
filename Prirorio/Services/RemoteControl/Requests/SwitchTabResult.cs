/*
 * Result of a tab switch, either ok or error, with EnumMember string names for serializers.
 */
using System.Runtime.Serialization;

namespace Prirorio.Services.RemoteControl.Requests
{
    public enum SwitchTabResult
    {
        [EnumMember(Value = "ok")]
        Ok,
        [EnumMember(Value = "error")]
        Error
    }
}
