using Newtonsoft.Json;
using Plugin.App.Enums;

namespace Plugin.App.Models.Sync;

/// <summary>
/// A change of an entity, pushed by the message bus.
/// </summary>
public class MessageEvent<T>
{
    [JsonProperty("event")]
    public SyncEvent Event { get; set; }

    [JsonProperty("data")]
    public T Data { get; set; }
}
