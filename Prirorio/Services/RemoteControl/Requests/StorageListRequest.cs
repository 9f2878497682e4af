/*
 * Location picks the MediaLocation to list and has no JSON name attribute.
 */
using Prirorio.Model;
using Newtonsoft.Json;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class StorageListRequest : RmtRequestBase<RmtSimpleResponse<StorageListInfo>>
    {
        public MediaLocation Location { get; set; }
    }
}
