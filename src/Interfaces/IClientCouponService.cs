using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.App.Models.Client;

namespace Plugin.App.Interfaces;

/// <summary>
/// Client of the coupon API. A status that is not a success throws.
/// </summary>
public interface IClientCouponService
{
    Task<Coupon> SendCoupon(CreateCouponRequest request);

    Task<Coupon> UseCoupon(Guid couponId, IReadOnlyList<UpdateCouponRequest> request);

    Task<Coupon> RefundCoupon(Guid couponId, IReadOnlyList<RefundCouponRequest> request);

    /// <summary>
    /// The coupon of that number, or null.
    /// </summary>
    Task<Coupon> GetCoupon(string number, CancellationToken cancellationToken);

    Task<IReadOnlyList<Coupon>> GetCoupons(CancellationToken cancellationToken);

    Task<IReadOnlyList<MarketingCampaign>> GetMarketingCampaigns(CancellationToken cancellationToken);
}
