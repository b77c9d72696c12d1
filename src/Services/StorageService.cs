/*
 * Opens one LiteDB file and exposes four named collections over it. Enqueue saves a coupon call
 * with its request serialized to JSON, so that QueueItem.GetPayload can read it back later. The
 * database stays open for the life of the service and is closed in Dispose.
 */
using System;
using LiteDB;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Client;

namespace Plugin.App.Services;

/// <summary>
/// Local copy of coupons, campaigns and queued calls in a LiteDB file.
/// </summary>
public class StorageService : IStorageService, IDisposable
{
    private readonly LiteDatabase _database;

    public ILiteCollection<Coupon> Coupons { get; }
    public ILiteCollection<MarketingCampaign> Campaigns { get; }
    public ILiteCollection<CouponCreate> CouponCreates { get; }
    public ILiteCollection<QueueItem> Queue { get; }

    public StorageService(string path)
    {
        _database = new LiteDatabase(path);
        Coupons = _database.GetCollection<Coupon>("coupons");
        Campaigns = _database.GetCollection<MarketingCampaign>("campaigns");
        CouponCreates = _database.GetCollection<CouponCreate>("coupon_creates");
        Queue = _database.GetCollection<QueueItem>("queue");
    }

    public QueueItem Enqueue<T>(T payload, Guid couponId, QueueType type)
    {
        // The new item gets a fresh Guid and a UTC timestamp. The payload is stored as a JSON
        // string, so one collection holds requests of any type and the reader picks the type from
        // Type.
        var item = new QueueItem
        {
            Id = Guid.NewGuid(),
            CouponId = couponId,
            Type = type,
            CreatedAt = DateTimeOffset.UtcNow,
            Payload = JsonConvert.SerializeObject(payload)
        };
        Queue.Insert(item);
        return item;
    }

    public void Dispose()
    {
        _database.Dispose();
    }
}
