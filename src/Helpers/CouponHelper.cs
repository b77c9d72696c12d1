/*
 * Builds coupon numbers, coupon creation requests and the XML body printed after a cheque. A
 * coupon number is a prefix followed by an IdGen id written in base 36. One generator serves the
 * whole process, and its id is picked at random when the class is first used. CreateCoupon
 * multiplies each campaign's usage amount by the number of times the order meets that campaign's
 * trigger. GetAfterCheque prints each campaign's description with an expiry one day after the
 * coupon date, then a QR code holding the coupon number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using IdGen;
using Plugin.App.Extensions;
using Plugin.App.Models.Client;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Helpers;

/// <summary>
/// Utility methods for coupon generation and chequebody formatting.
/// </summary>
public static class CouponHelper
{
    private static readonly Random _random = new();

    public const string MarketingCampaignExtDataKey = "MarketingCampaignExtData";
    public const string CouponExtDataKey = "CouponExtData";
    public const string CouponOlapDataKey = "refill_data";
    private const string DefaultPrefixForCheque = "cpn";

    /// <summary>
    /// Template token for coupon expiration date
    /// </summary>
    private const string ExpirationPlaceholder = "%t";

    /// <summary>
    /// Date format for expiration date in cheque
    /// </summary>
    private const string ExpirationDateFormat = "dd-MM-yyyy HH:mm";

    /// <summary>
    /// Default coupon prefix
    /// </summary>
    private const string DefaultPrefix = "CPN";

    /// <summary>
    /// Base36 alphabet
    /// </summary>
    private const string BaseAlphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>
    /// Ids count milliseconds from this instant. The 41-bit time field covers 2^41 ms, about 69.7
    /// years.
    /// </summary>
    private static readonly DateTimeOffset Epoch = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private static readonly IIdGenerator<long> _generator;

    static CouponHelper()
    {
        // Random.Next excludes its upper bound, so the generator id falls in 1..999. That fits the
        // 10-bit generator field, which allows up to 1023.
        var generatorId = _random.Next(1, 1000);
        // The layout is 41 bits of time, 10 of generator and 12 of sequence. That is 63 bits in
        // all, so ids stay non-negative, and each generator can make up to 4096 ids per
        // millisecond.
        var idGeneratorOptions =
            new IdGeneratorOptions(
                new IdStructure(41, 10, 12),
                new DefaultTimeSource(Epoch, TimeSpan.FromMilliseconds(1)));
        _generator = new IdGenerator(generatorId, idGeneratorOptions);
    }

    /// <summary>
    /// Generates a coupon identifier with the given prefix.
    /// </summary>
    public static string Generate(string prefix = DefaultPrefix)
    {
        var id = _generator.CreateId();
        return $"{prefix}-{ToBase36(id)}";
    }

    private static string ToBase36(long value)
    {
        if (value == 0)
            return "0";
        if (value < 0)
            throw new ArgumentOutOfRangeException(nameof(value));

        // Thirteen characters are enough, because long.MaxValue has 13 digits in base 36.
        var buffer = new char[13];
        int i = buffer.Length;
        while (value > 0)
        {
            // Digits fill the buffer from right to left. For 71: 71 % 36 = 35 gives 'Z', then 71 /
            // 36 = 1 gives '1', so the result is "1Z".
            buffer[--i] = BaseAlphabet[(int)(value % 36)];
            value /= 36;
        }

        return new string(buffer, i, buffer.Length - i);
    }
        
    /// <summary>
    /// Builds a coupon creation request for the online api endpoint.
    /// </summary>  
    public static CreateCouponRequest CreateCoupon(
        IOrder order,
        IReadOnlyList<MarketingCampaign> marketingCampaigns,
        Guid terminalId)
    {
        // An order that matches more than one campaign gets the MCPN prefix; otherwise the prefix
        // is CPN.
        return new CreateCouponRequest
        {
            Number = marketingCampaigns.Count > 1 ? Generate("MCPN") : Generate(),
            IssuedOrderNumber = order.Number.ToString(),
            IssuedTerminalId = terminalId,
            Campaigns = marketingCampaigns.Select(s =>new Campaign
            {
              ActionId = s.Id,
              AvailableCount = CalculateTriggerExecutions(order, s.TriggerPosition) * s.AvailableUsageAmount
            }).ToList(),
            CreateAt = DateTime.Now
        };
    }

    /// <summary>
    /// Each trigger maps a position key to a required quantity. Integer division of the order's
    /// quantity by that value gives how many times the trigger is met. Zeros are dropped and the
    /// smallest count is kept. Example: triggers {A:2, B:3} with A=5 and B=7 give 2 and 2, so the
    /// result is 2. If no trigger is met, the result is 1.
    /// </summary>
    private static int CalculateTriggerExecutions(IOrder order, Dictionary<string,int> triggers)
    {
        var itemQuantity = order.GetPositionList();
        var calculateTrigger = triggers
            .Select(trigger => itemQuantity.TryGetValue(trigger.Key, out int quantity)
                ? quantity / trigger.Value
                : 0)
          .Where(x => x > 0)
          .DefaultIfEmpty(0)
          .Min();
        return calculateTrigger == 0 ? 1 : calculateTrigger;
    }

    /// <summary>
    /// Generates a chequebody from collection of <see cref="MarketingCampaign"/>.
    /// </summary>
    public static XElement GetAfterCheque(IReadOnlyList<MarketingCampaign> marketingCampaigns, string couponNumber, DateTime? couponCreateDate)
    {
        if (marketingCampaigns is null)
            throw new ArgumentNullException(nameof(marketingCampaigns));
        if (string.IsNullOrWhiteSpace(couponNumber))
            throw new ArgumentException("Coupon number cannot be empty.", nameof(couponNumber));

        var container = new XElement("center");

        // The expiry is one day after the coupon's creation date, or one day from now when no date
        // is given.
        var expiresAt = couponCreateDate.HasValue
            ? couponCreateDate.Value.AddDays(1)
            : DateTime.Now.AddDays(1);

        foreach (var campaign in marketingCampaigns)
        {
            var element = ConvertMarketingData(campaign, expiresAt);

            // A null campaign, or one with a blank description, adds neither a separator line nor
            // text.
            if (element == null)
                continue;

            container.Add(new XElement("line"));
            container.Add(element);
        }

        // The QR payload is "cpn::" followed by the coupon number.
        container.Add(new XElement("qrcode",
            new XAttribute("size","normal"),
            new XAttribute("correction","medium"),
            new XAttribute("align","center"),
            DefaultPrefixForCheque + "::" + couponNumber));
        return container;
    }


    private static XElement ConvertMarketingData(MarketingCampaign campaign, DateTime expiresAt)
    {
        if (campaign == null || string.IsNullOrWhiteSpace(campaign.Description))
            return null;

        // Each "%t" becomes the expiry, formatted as dd-MM-yyyy HH:mm in the invariant culture.
        var description = campaign.Description.Replace(
            ExpirationPlaceholder,
            expiresAt.ToString(ExpirationDateFormat, CultureInfo.InvariantCulture));
        
        return new XElement("wrap", description);
    }
}
