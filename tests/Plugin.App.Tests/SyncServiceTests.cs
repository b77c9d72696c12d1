/*
 * Tests of SyncService against the running coupon API and RabbitMQ: each issues or changes coupons
 * through run.Sync, then checks the result on the API through the client, in the plugin's caches,
 * or in coupons.db after StopApi has forced the offline path.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Helpers;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Xunit;

namespace Plugin.App.Tests;

/// <summary>
/// Issuing, redeeming, refunding, looking up and live updates of coupons through CouponPlugin.SyncService, the coupon API stand-in and RabbitMQ.
/// </summary>
public class SyncServiceTests
{
    /// <summary>
    /// Remaining count of the coupon's only campaign; Single throws if the coupon has more than
    /// one.
    /// </summary>
    private static int Left(Coupon coupon) => coupon.Campaigns.Single().AvailableCount;

    [Fact]
    public async Task CreateCoupon_IssuesOnTheApi_OrQueuesUntilItAnswers()
    {
        using var run = new PluginRun();
        var order = run.Order(4, "1001=4 1002=1");

        var number = run.Sync.CreateCoupon(order, [PluginRun.Coffee, PluginRun.Lunch]);

        Assert.StartsWith("MCPN-", number);
        // Order 4, with 4 of 1001 and 1 of 1002, is expected to give 2 for each campaign on the
        // API.
        Assert.Equal([2, 2], (await run.Client.GetCoupon(number, default)).Campaigns.Select(x => x.AvailableCount));

        run.StopApi();
        // With the API stopped a number is still returned, and exactly one Create call waits in
        // coupons.db.
        var queued = run.Sync.CreateCoupon(order, [PluginRun.Coffee]);
        Assert.StartsWith("CPN-", queued);
        Assert.Equal(QueueType.Create, run.QueuedCalls().Single().Type);

        // QueuedCalls left the plugin disposed; it restarts with the API still down, so the queued
        // call can only go out after StartApi, hence the longer 30-second wait.
        run.Restart();
        run.StartApi();
        PluginRun.WaitFor(() => run.Client.GetCoupon(queued, default).Result != null, 30);
    }

    [Fact]
    public async Task UpdateCoupon_CountsDownOnTheApi_OrLocallyAndQueued()
    {
        using var run = new PluginRun();
        var coupon = run.Sync.GetCoupon(run.Sync.CreateCoupon(run.Order(5, "1002=2"), [PluginRun.Lunch]));
        Position[] Use(int count) => [new() { MarketingCampaignId = PluginRun.Lunch, SelectedCount = count }];

        run.Sync.UpdateCoupon(coupon.Id, "5", Use(1));
        // Using 1 leaves 3 on the API, so the coupon started with 4.
        Assert.Equal(3, Left(await run.Client.GetCoupon(coupon.Number, default)));

        run.StopApi();
        // Offline, using the other 3 counts the cached coupon down to 0 and Used, and the db keeps
        // one Update for this coupon with a usage of 3, taken from SelectedCount.
        run.Sync.UpdateCoupon(coupon.Id, "5", Use(3));
        var cached = run.Sync.GetCoupon(coupon.Number);
        Assert.Equal((0, CouponStatus.Used), (Left(cached), cached.Status));
        var call = run.QueuedCalls().Single();
        Assert.Equal((QueueType.Update, coupon.Id), (call.Type, call.CouponId));
        Assert.Equal(3, call.GetPayload<UpdateCouponRequest[]>().Single().UsageCount);
    }

    [Fact]
    public async Task RefundCoupon_GivesTheRedeemedCountBack()
    {
        using var run = new PluginRun();
        var order = run.Order(6, "1002=1 2002=2");
        var coupon = run.Sync.GetCoupon(run.Sync.CreateCoupon(order, [PluginRun.Lunch]));
        run.Sync.UpdateCoupon(coupon.Id, "6", [new() { MarketingCampaignId = PluginRun.Lunch, SelectedCount = 2 }]);
        Assert.Equal(CouponStatus.Used, run.Sync.GetCoupon(coupon.Number).Status);

        // Using 2 made the coupon Used; the refund is expected to give those 2 back and make it
        // Active both on the API and in the cache.
        run.Sync.RefundCoupon(run.Sync.GetCoupon(coupon.Number), order);

        var refunded = await run.Client.GetCoupon(coupon.Number, default);
        Assert.Equal((2, CouponStatus.Active), (Left(refunded), refunded.Status));
        Assert.Equal(CouponStatus.Active, run.Sync.GetCoupon(coupon.Number).Status);
    }

    [Fact]
    public async Task GetCoupon_FromTheCacheThenTheApi_NullWhenUnknown()
    {
        using var run = new PluginRun();
        var order = run.Order(7, "1001=2");
        var cachedNumber = run.Sync.CreateCoupon(order, [PluginRun.Coffee]);
        var onApi = await run.Client.SendCoupon(CouponHelper.CreateCoupon(order, run.Sync.MarketingCampaigns, default));

        // This coupon was issued through the client only, yet it is found by number, so lookups
        // reach the API; an unknown number gives null.
        Assert.Equal(onApi.Id, run.Sync.GetCoupon(onApi.Number).Id);
        Assert.Null(run.Sync.GetCoupon("CPN-UNKNOWN"));

        run.StopApi();
        // With the API down a cached number is found even in lower case, while the coupon known
        // only to the API now gives null.
        Assert.Equal(cachedNumber, run.Sync.GetCoupon(cachedNumber.ToLower()).Number);
        Assert.Null(run.Sync.GetCoupon(onApi.Number));
    }

    [Fact]
    public void BusEvents_ChangeTheCachesAndTheDb()
    {
        using var run = new PluginRun();
        var coupon = new Coupon { Id = Guid.NewGuid(), Number = "CPN-BUS", Status = CouponStatus.Active };

        // A malformed message goes first; the valid ones after it must still be applied: a created
        // coupon and a deleted campaign, which leaves one campaign.
        PluginRun.Publish("coupon", "{not json");
        PluginRun.Publish("coupon", JsonConvert.SerializeObject(new MessageEvent<Coupon> { Event = SyncEvent.Create, Data = coupon }));
        PluginRun.Publish("marketing_campaign", JsonConvert.SerializeObject(new MessageEvent<MarketingCampaign>
            { Event = SyncEvent.Delete, Data = new MarketingCampaign { Id = PluginRun.Coffee } }));

        PluginRun.WaitFor(() => run.Sync.GetCoupon("CPN-BUS") != null && run.Sync.MarketingCampaigns.Count == 1);
        run.StopApi();
        // Restarting with the API down shows that both changes were written to coupons.db.
        run.Restart();
        Assert.Equal(coupon.Id, run.Sync.GetCoupon("CPN-BUS").Id);
        Assert.Equal(PluginRun.Lunch, run.Sync.MarketingCampaigns.Single().Id);
    }

    [Fact]
    public async Task UseCoupon_MoreThanLeft_IsRefusedWithConflict()
    {
        using var run = new PluginRun();
        var coupon = run.Sync.GetCoupon(run.Sync.CreateCoupon(run.Order(8, "1001=2"), [PluginRun.Coffee]));

        // Using 2 is expected to be more than this coupon has left; the API refuses with 409
        // Conflict, which surfaces as HttpRequestException.
        var refusal = await Assert.ThrowsAsync<HttpRequestException>(() => run.Client.UseCoupon(coupon.Id,
            [new UpdateCouponRequest { MarketingCampaignId = PluginRun.Coffee, UsageCount = 2 }]));

        Assert.Equal(HttpStatusCode.Conflict, refusal.StatusCode);
    }
}
