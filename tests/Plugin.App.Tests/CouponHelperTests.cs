/*
 * Unit tests of CouponHelper, Coupon.Usage and StringHelper that need no server: each builds its
 * inputs in memory, then checks the returned XML, request or string, and which arguments must
 * throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FrontHost;
using Plugin.App.Enums;
using Plugin.App.Helpers;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Xunit;

namespace Plugin.App.Tests;

/// <summary>
/// The cheque text, coupon numbers and requests, and the rules they rest on.
/// </summary>
public class CouponHelperTests
{
    /// <summary>
    /// Each campaign gets a fresh id; a null trigger map becomes an empty one, so a campaign with
    /// no triggers can be made in one call.
    /// </summary>
    private static MarketingCampaign Campaign(string description, Dictionary<string, int> triggers = null, int amount = 1) =>
        new() { Id = Guid.NewGuid(), Description = description, TriggerPosition = triggers ?? new(), AvailableUsageAmount = amount };

    [Fact]
    public void GetAfterCheque_PrintsEachDescriptionWithExpiryAndTheQr()
    {
        // The campaign with an empty description is expected to print nothing, so only two line
        // and wrap pairs come before the single qrcode element.
        var cheque = CouponHelper.GetAfterCheque(
            [Campaign("Croissant till %t"), Campaign(""), Campaign("Dessert")], "CPN-42", new DateTime(2026, 3, 1, 10, 30, 0));

        Assert.Equal(["line", "wrap", "line", "wrap", "qrcode"], cheque.Elements().Select(x => x.Name.LocalName));
        // %t is replaced by the expiry, written as day-month-year hours:minutes, here one day
        // after the time passed in.
        Assert.Equal(["Croissant till 02-03-2026 10:30", "Dessert"], cheque.Elements("wrap").Select(x => x.Value));
        Assert.Equal("cpn::CPN-42", cheque.Element("qrcode")!.Value);
        // A null campaign list throws ArgumentNullException; an empty list with a blank number
        // throws ArgumentException.
        Assert.Throws<ArgumentNullException>(() => CouponHelper.GetAfterCheque(null, "CPN-42", null));
        Assert.Throws<ArgumentException>(() => CouponHelper.GetAfterCheque([], " ", null));
    }

    [Fact]
    public void CreateCoupon_CountsTriggersPerCampaign()
    {
        var order = new Order { Id = Guid.NewGuid(), Number = 9 };
        order.ProductItems.AddRange([
            new OrderProductItem(new Product("1001"), 3), new OrderProductItem(new Product("1001"), 2),
            new OrderProductItem(new Product("1002"), 1)]);
        var campaigns = new[]
        {
            Campaign("", new() { ["1001"] = 2 }), Campaign("", new() { ["1002"] = 1 }, 2), Campaign("", new() { ["3003"] = 1 }, 3)
        };

        var request = CouponHelper.CreateCoupon(order, campaigns, Guid.Empty);

        // Several campaigns give an MCPN- number and a single campaign a CPN- one; the order's
        // number is carried as text.
        Assert.StartsWith("MCPN-", request.Number);
        Assert.Equal("9", request.IssuedOrderNumber);
        // Expected counts: 5 units of 1001 against a trigger of 2 with amount 1 give 2; 1 unit of
        // 1002 against 1 with amount 2 gives 2; no 3003 at all, with amount 3, gives 3.
        Assert.Equal([2, 2, 3], request.Campaigns.Select(x => x.AvailableCount));
        Assert.StartsWith("CPN-", CouponHelper.CreateCoupon(order, campaigns[..1], Guid.Empty).Number);
        Assert.NotEqual(CouponHelper.Generate(), CouponHelper.Generate());
    }

    [Fact]
    public void Usage_IsUsingUntilNoCampaignHasAnyLeft()
    {
        var first = Guid.NewGuid();
        var second = Guid.NewGuid();
        var coupon = new Coupon
        {
            Status = CouponStatus.Active,
            Campaigns = [new() { MarketingCampaignId = first, AvailableCount = 1 }, new() { MarketingCampaignId = second, AvailableCount = 2 }]
        };

        // Using up the first campaign while the second still has 2 leaves the coupon Using; it
        // turns Used only when every campaign is at zero.
        coupon.Usage(new UsageCoupon { MarketingCampaignId = first, UsageCount = 1 });
        Assert.Equal(CouponStatus.Using, coupon.Status);
        coupon.Usage(new UsageCoupon { MarketingCampaignId = second, UsageCount = 2 });
        Assert.Equal(CouponStatus.Used, coupon.Status);
    }

    [Fact]
    public void FormatPath_AddsSchemeAndSlash()
    {
        // A host with a port and no scheme gets https and a slash before the path; a given http
        // scheme and base path are kept; a blank base throws.
        Assert.Equal("https://coupons.local:5000/api/coupons", StringHelper.FormatPath("coupons.local:5000", "api/coupons"));
        Assert.Equal("http://127.0.0.1/base/api", StringHelper.FormatPath("http://127.0.0.1/base", "api"));
        Assert.Throws<ArgumentException>(() => StringHelper.FormatPath(" ", "api"));
    }

    [Fact]
    public void TryNormalize_TakesTheHostWithOrWithoutScheme()
    {
        // Spaces are trimmed and the host comes back without its port; a bare name gets https;
        // empty or unparsable input gives false.
        Assert.True(StringHelper.TryNormalize(" amqp://bus.local:5672 ", out _, out var host));
        Assert.Equal("bus.local", host);
        Assert.True(StringHelper.TryNormalize("localhost", out var uri, out host));
        Assert.Equal(("https", "localhost"), (uri.Scheme, host));
        Assert.False(StringHelper.TryNormalize("", out _, out _));
        Assert.False(StringHelper.TryNormalize("bad url://x", out _, out _));
    }
}
