using Newtonsoft.Json;

namespace Plugin.App.Models.Client;

/// <summary>
/// Filter for the campaign list; IsActive comes from Filters.
/// </summary>
public record MarketingCampaignFilters : Filters
{
    /// <summary>
    /// Filter by campaign Name.
    /// </summary>
    [JsonProperty("name")]
    public string Name { get; set; }
}
