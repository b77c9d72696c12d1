using System;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client;

/// <summary>
/// A marketing campaign of a <see cref="CreateCouponRequest"/>.
/// </summary>
public class Campaign
{
    /// <summary>
    /// Marketing campaign identifier.
    /// </summary>
    [JsonProperty("action_id")]
    public Guid ActionId { get; set; }

    /// <summary>
    /// Usages granted.
    /// </summary>
    [JsonProperty("available_count")]
    public int AvailableCount { get; set; }
}
