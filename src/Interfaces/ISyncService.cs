/*
 * Declares what the rest of the plugin reads and changes about coupons. It exposes read-only
 * observable views of the known coupons, the active campaigns, the coupons in use and the coupons
 * waiting to be issued. Its calls issue, use, release or refund a coupon for an order. In
 * CouponPlugin, Start is called once, right after the sync service is built.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

/// <summary>
/// Coupons and campaigns kept in step with the coupon API, the message bus and the local storage.
/// </summary>
public interface ISyncService
{
    ReadOnlyObservableCollection<Coupon> Coupons { get; }

    ReadOnlyObservableCollection<MarketingCampaign> MarketingCampaigns { get; }

    ReadOnlyObservableCollection<Coupon> UsingCoupons { get; }

    ReadOnlyObservableCollection<CouponCreate> NewCoupons { get; }

    void AddNewCoupon(CouponCreate coupon);

    void SendNewCoupon(IOrder order);

    Coupon GetCoupon(string couponNumber);

    string CreateCoupon(IOrder order, Guid[] marketingCampaignIds);

    void UpdateCoupon(Guid couponId, string orderNumber, IReadOnlyList<Position> positions);

    void RefundCoupon(Coupon coupon, IOrder order);

    void Start();

    void UsingCoupon(Coupon coupon, IOrder order);

    void UnUsingCoupon(Coupon coupon, IOrder order);
}
