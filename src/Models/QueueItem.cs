using System;
using Newtonsoft.Json;
using Plugin.App.Enums;

namespace Plugin.App.Models;

/// <summary>
/// A coupon API call that failed, waiting to be sent again.
/// </summary>
public class QueueItem
{
    public Guid Id { get; set; }

    public Guid CouponId { get; set; }

    public QueueType Type { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// The request as JSON.
    /// </summary>
    public string Payload { get; set; }

    public T GetPayload<T>() => JsonConvert.DeserializeObject<T>(Payload);
}
