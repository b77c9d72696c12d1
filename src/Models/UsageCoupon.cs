using System;

namespace Plugin.App.Models;

/// <summary>
/// A usage of a coupon's marketing campaign.
/// </summary>
public class UsageCoupon
{
    public Guid MarketingCampaignId { get; set; }

    public int UsageCount { get; set; }

    public Guid UsageTerminalId { get; set; }

    public string UsageOrderNumber { get; set; }
}
