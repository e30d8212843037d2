using Newtonsoft.Json;

namespace Skipper.Agent.AddIn.Browser
{
    /// <summary>
    /// The whole view state of a hosted page, sent as <c>{ type: "set-state", payload }</c>.
    /// </summary>
    internal sealed class HostStateMessage<T>
    {
        public HostStateMessage(T payload)
        {
            Payload = payload;
        }

        [JsonProperty("type")]
        public string Type
        {
            get { return "set-state"; }
        }

        [JsonProperty("payload")]
        public T Payload { get; }
    }
}
