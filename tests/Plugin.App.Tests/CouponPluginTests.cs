/*
 * End-to-end tests through PluginRun: orders, scans and closes go in as host commands, and the
 * results are checked through SyncService and the API client.
 */
using System.Linq;
using System.Threading.Tasks;
using Plugin.App.Enums;
using Plugin.App.Helpers;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Xunit;

namespace Plugin.App.Tests;

/// <summary>
/// The start, a scan and an order closed, through CouponPlugin as the host creates it.
/// </summary>
public class CouponPluginTests
{
    [Fact]
    public void Start_FetchesFromTheApi_AndFindsItAllInTheDbWithTheApiDown()
    {
        using var run = new PluginRun();
        // Restarting with a fresh db makes the coupon come back from the API; the second restart,
        // with the API stopped and the db kept, must find the coupon and both campaigns in
        // coupons.db alone.
        var number = run.Sync.CreateCoupon(run.Order(1, "1001=2"), [PluginRun.Coffee]);

        run.Restart(freshDb: true);
        PluginRun.WaitFor(() => run.Sync.Coupons.Any(x => x.Number == number));
        run.StopApi();
        run.Restart();

        Assert.Contains(run.Sync.Coupons, x => x.Number == number);
        Assert.Equal(2, run.Sync.MarketingCampaigns.Count);
    }

    [Fact]
    public async Task Scan_HandlesOnlyTheQrOfAKnownUnspentCoupon()
    {
        using var run = new PluginRun();
        var order = run.Order(2, "1001=2 1002=1");
        var coupon = run.Sync.GetCoupon(run.Sync.CreateCoupon(order, [PluginRun.Coffee]));
        var used = await run.Client.SendCoupon(CouponHelper.CreateCoupon(order, run.Sync.MarketingCampaigns, default));
        await run.Client.UseCoupon(used.Id, used.Campaigns.Select(x => new UpdateCouponRequest
            { MarketingCampaignId = x.MarketingCampaignId, UsageCount = x.AvailableCount }).ToList());

        // The prefix is sent in upper case, so it is expected to match regardless of case; a
        // handled scan puts the coupon in UsingCoupons.
        Assert.Equal("handled", run.Host.Execute($"scan 2 CPN::{coupon.Number}"));
        Assert.Contains(run.Sync.UsingCoupons, x => x.Id == coupon.Id);
        // Refused: a plain product barcode, an unknown number, and a coupon whose counts were all
        // used through the client beforehand; none of them is added to UsingCoupons.
        Assert.Equal("not handled", run.Host.Execute("scan 2 4600000000001"));
        Assert.Equal("not handled", run.Host.Execute("scan 2 cpn::CPN-UNKNOWN"));
        Assert.Equal("not handled", run.Host.Execute($"scan 2 cpn::{used.Number}"));
        Assert.Single(run.Sync.UsingCoupons);
    }

    [Fact]
    public async Task CloseOrder_SendsTheCouponAddedForIt()
    {
        using var run = new PluginRun();
        var order = run.Order(3, "1002=2");
        var request = CouponHelper.CreateCoupon(order, run.Sync.MarketingCampaigns.Skip(1).ToList(), default);
        // The coupon is only queued for order 3; closing the order through the host is what sends
        // it, and the emptied queue shows that the send is done.
        run.Sync.AddNewCoupon(new CouponCreate { OrderId = order.Id, CouponRequest = request });

        Assert.Equal("order 3 closed", run.Host.Execute("close 3"));

        PluginRun.WaitFor(() => run.Sync.NewCoupons.Count == 0);
        var coupon = await run.Client.GetCoupon(request.Number, default);
        Assert.Equal(CouponStatus.Active, coupon.Status);
        Assert.Equal(4, coupon.Campaigns.Single().AvailableCount);
    }
}
