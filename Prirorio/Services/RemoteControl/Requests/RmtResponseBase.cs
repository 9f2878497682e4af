/*
 * Defines the error info and the envelope every reply uses: data goes under response and errors
 * under error.
 */
using Newtonsoft.Json;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class RmtErrorInfo
    {
        [JsonProperty("message")]
        public string Message { get; set; }
        [JsonProperty("details")]
        public string Details { get; set; }

        /// <summary>
        /// Empty when Message is null whatever Details holds, or when Message is "" and Details is
        /// null or empty; "" with Details "x" is not empty.
        /// </summary>
        public bool IsEmpty()
        {
            return Message == null || (Message.Length == 0 && string.IsNullOrEmpty(Details));
        }
    }

    public class RmtResponseBase
    {
        [JsonProperty("error")]
        public RmtErrorInfo Error { get; set; }
    }

    public class RmtSimpleResponse<TData> : RmtResponseBase
    {
        [JsonProperty("response")]
        public TData Data { get; set; }
    }
}
