using System;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Services;

/// <summary>
/// Marketing actions on the order screen.
/// </summary>
public class MarketingService : IMarketingService
{
    /// <summary>
    /// Prefix of the coupon QR that <see cref="Helpers.CouponHelper.GetAfterCheque"/> prints.
    /// </summary>
    private const string CouponQrPrefix = "cpn::";

    private readonly ILogger _logger;
    private readonly ISyncService _syncService;

    public MarketingService(ILogger logger, ISyncService syncService)
    {
        _logger = logger;
        _syncService = syncService;
    }

    /// <summary>
    /// A QR <c>cpn::&lt;number&gt;</c> of a coupon that is neither used nor deleted is taken into the order.
    /// </summary>
    public bool ProcessScannerResult(string barcode, IOrder order, IOperationService operationService)
    {
        // Requires at least one character after the prefix; the prefix matches in any case, so
        // "CPN::" is taken too. Null gives false.
        if (barcode is null || barcode.Length <= CouponQrPrefix.Length || !barcode.StartsWith(CouponQrPrefix, StringComparison.OrdinalIgnoreCase))
            return false;

        var number = barcode[CouponQrPrefix.Length..];
        var coupon = _syncService.GetCoupon(number);
        // Status Using is still accepted. A null coupon also covers a failed service lookup, which
        // this method cannot tell apart from an unknown number.
        if (coupon is null || coupon.Status is CouponStatus.Used or CouponStatus.Deleted)
        {
            _logger.Warning("[{class}.{method}] coupon {number} is unknown or spent ({status})",
                nameof(MarketingService), nameof(ProcessScannerResult), number, coupon?.Status);
            return false;
        }

        // This only adds the coupon to UsingCoupons; nothing is sent to the coupon API here.
        _syncService.UsingCoupon(coupon, order);
        _logger.Information("[{class}.{method}] coupon {number} is used in order [{orderNumber}/{orderId}]",
            nameof(MarketingService), nameof(ProcessScannerResult), number, order.Number, order.Id);
        return true;
    }
}
