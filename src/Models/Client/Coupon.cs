using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Plugin.App.Enums;

namespace Plugin.App.Models.Client;

/// <summary>
/// A coupon issued for an order.
/// </summary>
public class Coupon
{
    /// <summary>
    /// Identifier of <see cref="Coupon"/> entity.
    /// </summary>
    [JsonProperty("id")]
    public Guid Id { get; set; }

    /// <summary>
    /// Coupon number, printed on the cheque.
    /// </summary>
    [JsonProperty("number")]
    public string Number { get; set; }

    /// <summary>
    /// Status of the coupon.
    /// </summary>
    [JsonProperty("status")]
    public CouponStatus Status { get; set; }

    /// <summary>
    /// Creation timestamp.
    /// </summary>
    [JsonProperty("create_at")]
    public DateTimeOffset CreateAt { get; set; }

    /// <summary>
    /// Marketing campaigns of the coupon with the usages left.
    /// </summary>
    [JsonProperty("campaigns")]
    public List<CouponCampaign> Campaigns { get; set; } = new();

    /// <summary>
    /// Takes the usage off its campaign: <see cref="CouponStatus.Used"/> when no campaign has any left, else <see cref="CouponStatus.Using"/>.
    /// </summary>
    public void Usage(UsageCoupon usage)
    {
        var campaign = Campaigns.FirstOrDefault(x => x.MarketingCampaignId == usage.MarketingCampaignId);
        if (campaign != null)
            campaign.AvailableCount -= usage.UsageCount;

        Status = Campaigns.All(x => x.AvailableCount <= 0) ? CouponStatus.Used : CouponStatus.Using;
    }
}
