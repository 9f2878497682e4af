/*
 * Carries no fields; its base type fixes the reply as ManagerStatus.
 */
using Prirorio.Model;
using Newtonsoft.Json;
using Unity;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class ClusterStatusRequest : RmtRequestBase<RmtSimpleResponse<ManagerStatus>>
    {

    }
}
