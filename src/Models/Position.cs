using System;

namespace Plugin.App.Models;

/// <summary>
/// Usages of a coupon's marketing campaign selected in an order.
/// </summary>
public class Position
{
    public Guid MarketingCampaignId { get; set; }

    public int SelectedCount { get; set; }
}
