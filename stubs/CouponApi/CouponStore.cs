// Stand-in for the coupon backend: its coupons and campaigns in memory, with the backend's rules.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Models;
using Plugin.App.Models.Client;

namespace CouponApi;

/// <summary>
/// Coupons and campaigns of the coupon API.
/// </summary>
public class CouponStore(List<MarketingCampaign> campaigns)
{
    private readonly Lock _lock = new();
    private readonly List<Coupon> _coupons = new();

    /// <summary>
    /// Usages issued per coupon and campaign: a refund gives back no more than was used.
    /// </summary>
    private readonly Dictionary<(Guid CouponId, Guid CampaignId), int> _issued = new();

    public IResult ListCoupons(PaginationRequest<CouponFilters> request)
    {
        var filter = request.Filter ?? new CouponFilters();
        lock (_lock)
            return Page(request, _coupons.Where(x =>
                (filter.ShowDeleted == true || x.Status != CouponStatus.Deleted)
                && (filter.Number == null || string.Equals(x.Number, filter.Number, StringComparison.OrdinalIgnoreCase))));
    }

    public IResult ListCampaigns(PaginationRequest<MarketingCampaignFilters> request)
    {
        var filter = request.Filter ?? new MarketingCampaignFilters();
        return Page(request, campaigns.Where(x => filter.IsActive == null || x.IsActive == filter.IsActive));
    }

    /// <summary>
    /// A new Active coupon; 400 for an unknown campaign, 409 for a number already issued.
    /// </summary>
    public IResult Create(CreateCouponRequest request)
    {
        lock (_lock)
        {
            if (request.Campaigns.Any(c => campaigns.All(x => x.Id != c.ActionId)))
                return Results.BadRequest();
            if (_coupons.Any(x => string.Equals(x.Number, request.Number, StringComparison.OrdinalIgnoreCase)))
                return Results.Conflict();

            var coupon = new Coupon
            {
                Id = Guid.NewGuid(),
                Number = request.Number,
                Status = CouponStatus.Active,
                CreateAt = request.CreateAt,
                Campaigns = request.Campaigns.Select(c => new CouponCampaign { MarketingCampaignId = c.ActionId, AvailableCount = c.AvailableCount }).ToList()
            };
            foreach (var campaign in coupon.Campaigns)
                _issued[(coupon.Id, campaign.MarketingCampaignId)] = campaign.AvailableCount;
            _coupons.Add(coupon);
            return Json(coupon);
        }
    }

    /// <summary>
    /// Takes the usages off the coupon; 404 for an unknown coupon, 409 for more than a campaign has left.
    /// </summary>
    public IResult Use(Guid id, UpdateCouponRequest[] usages)
    {
        lock (_lock)
        {
            var coupon = _coupons.FirstOrDefault(x => x.Id == id);
            if (coupon == null)
                return Results.NotFound();
            if (usages.GroupBy(x => x.MarketingCampaignId).Any(g =>
                    g.Sum(x => x.UsageCount) > (coupon.Campaigns.FirstOrDefault(c => c.MarketingCampaignId == g.Key)?.AvailableCount ?? 0)))
                return Results.Conflict();

            foreach (var usage in usages)
                coupon.Usage(new UsageCoupon
                {
                    MarketingCampaignId = usage.MarketingCampaignId,
                    UsageCount = usage.UsageCount,
                    UsageTerminalId = usage.UsageTerminalId,
                    UsageOrderNumber = usage.UsageOrderNumber
                });
            return Json(coupon);
        }
    }

    /// <summary>
    /// Gives the counts back, never more than was used; Active again when nothing stays used, else Using.
    /// </summary>
    public IResult Refund(Guid id, RefundCouponRequest[] refunds)
    {
        lock (_lock)
        {
            var coupon = _coupons.FirstOrDefault(x => x.Id == id);
            if (coupon == null)
                return Results.NotFound();

            foreach (var refund in refunds)
            {
                var campaign = coupon.Campaigns.FirstOrDefault(c => c.MarketingCampaignId == refund.MarketingCampaignId);
                if (campaign != null)
                    campaign.AvailableCount += Math.Clamp(refund.UsageCount, 0, _issued[(id, campaign.MarketingCampaignId)] - campaign.AvailableCount);
            }

            coupon.Status = coupon.Campaigns.All(c => c.AvailableCount == _issued[(id, c.MarketingCampaignId)])
                ? CouponStatus.Active
                : CouponStatus.Using;
            return Json(coupon);
        }
    }

    private static IResult Page<T, TFilter>(PaginationRequest<TFilter> request, IEnumerable<T> items) =>
        Json(new PaginationResponse<T>
        {
            Page = request.Page,
            PerPage = request.PerPage,
            Items = items.Skip((request.Page - 1) * request.PerPage).Take(request.PerPage).ToList()
        });

    private static IResult Json(object value) => Results.Content(JsonConvert.SerializeObject(value), "application/json");
}
