using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client;

/// <summary>
/// Deserialized with Newtonsoft.Json using the snake_case names given in the attributes.
/// </summary>
public class MarketingCampaign
{
    /// <summary>
    /// Identifier of <see cref="MarketingCampaign"/> entity.
    /// </summary>
    [JsonProperty("id")]
    public Guid Id { get; set; }

    /// <summary>
    /// Display Name of marketing campaign.
    /// </summary>
    [JsonProperty("name")]
    public string Name { get; set; }

    /// <summary>
    /// Optional textual description.
    /// </summary>
    [JsonProperty("description")]
    public string Description { get; set; }

    /// <summary>
    /// Owning organization identifier.
    /// </summary>
    [JsonProperty("organization_id")]
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// List of sale point identifiers in which available.
    /// </summary>
    [JsonProperty("sale_points")]
    public ICollection<Guid> SalePoints { get; set; }

    /// <summary>
    /// List of terminal group identifiers in which available.
    /// </summary>
    [JsonProperty("terminal_groups")]
    public ICollection<Guid> TerminalGroups { get; set; }

    /// <summary>
    /// Indicates whether the campaign is active. If active - identifiers of <see cref="SalePoints"/>
    /// and <see cref="TerminalGroups"/> cannot be changed or removed.
    /// </summary>
    [JsonProperty("is_active")]
    public bool IsActive { get; set; }
    /// <summary>
    /// Amount of coupon issuance.
    /// </summary>
    [JsonProperty("available_usage_amount")]
    public int AvailableUsageAmount { get; set; }
    
    /// <summary>
    /// Maps an order position key to the quantity needed for one execution. Values must be non-zero
    /// because they are divisors. The execution count is multiplied by AvailableUsageAmount.
    /// </summary>
    [JsonProperty("trigger_position")]
    public Dictionary<string,int> TriggerPosition { get; set; }
    
    [JsonProperty("redeem_position")]
    public ICollection<string> RedeemPosition { get; set; }

    /// <summary>
    /// Creation timestamp (UTC).
    /// </summary>
    [JsonProperty("create_at")]
    public DateTimeOffset CreateAt { get; set; }

    /// <summary>
    /// Last update timestamp (UTC).
    /// </summary>
    [JsonProperty("update_at")]
    public DateTimeOffset? UpdateAt { get; set; }
}
