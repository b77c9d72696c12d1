using Newtonsoft.Json;
using Plugin.App.Enums;

namespace Plugin.App.Models.Client;

public record CouponFilters : Filters
{
    /// <summary>
    /// Filter by coupon Number.
    /// </summary>
    [JsonProperty("number")]
    public string Number { get; set; }

    /// <summary>
    /// Filter by order's Number where the coupon was issued.
    /// </summary>
    [JsonProperty("order_number")]
    public string OrderNumber { get; set; }

    /// <summary>
    /// Filter by marketing campaign's Name.
    /// </summary>
    [JsonProperty("marketing_campaign_name")]
    public string MarketingCampaignName { get; set; }

    /// <summary>
    /// Filter by status of the coupon.
    /// </summary>
    [JsonProperty("status")]
    public CouponStatus[] Status { get; set; }
}
