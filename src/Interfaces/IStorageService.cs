using System;
using LiteDB;
using Plugin.App.Enums;
using Plugin.App.Models;
using Plugin.App.Models.Client;

namespace Plugin.App.Interfaces;

/// <summary>
/// Local copy of coupons, campaigns and queued calls.
/// </summary>
public interface IStorageService
{
    ILiteCollection<Coupon> Coupons { get; }

    ILiteCollection<MarketingCampaign> Campaigns { get; }

    ILiteCollection<CouponCreate> CouponCreates { get; }

    ILiteCollection<QueueItem> Queue { get; }

    /// <summary>
    /// Stores a call to be sent again and returns it.
    /// </summary>
    QueueItem Enqueue<T>(T payload, Guid couponId, QueueType type);
}
