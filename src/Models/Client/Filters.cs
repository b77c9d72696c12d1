using Newtonsoft.Json;
using Plugin.App.Enums;

namespace Plugin.App.Models.Client;

/// <summary>
/// Base pagination filter. Used to retrieve a filtered list of entities.
/// </summary>
public record Filters
{
    [JsonProperty("isActive")]
    public bool? IsActive { get; set; }

    /// <summary>
    /// Flag whether to return deleted entities.
    /// </summary>
    [JsonProperty("show_deleted")]
    public bool? ShowDeleted { get; set; } = false;
}
