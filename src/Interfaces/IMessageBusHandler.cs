using System;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;

namespace Plugin.App.Interfaces;

/// <summary>
/// Changes pushed by the message bus.
/// </summary>
public interface IMessageBusHandler
{
    IObservable<MessageEvent<Coupon>> CouponHandle { get; }

    IObservable<MessageEvent<MarketingCampaign>> MarketingCampaignHandle { get; }
}
