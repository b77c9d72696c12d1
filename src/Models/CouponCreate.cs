using System;
using LiteDB;
using Plugin.App.Models.Client;

namespace Plugin.App.Models;

/// <summary>
/// A coupon to be issued when its order closes.
/// </summary>
public class CouponCreate
{
    /// <summary>
    /// Identifier of the order.
    /// </summary>
    [BsonId]
    public Guid OrderId { get; set; }

    /// <summary>
    /// Request sent to the coupon API.
    /// </summary>
    public CreateCouponRequest CouponRequest { get; set; }
}
