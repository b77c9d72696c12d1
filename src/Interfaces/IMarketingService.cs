using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

/// <summary>
/// Marketing actions on the order screen.
/// </summary>
public interface IMarketingService
{
    /// <summary>
    /// Takes a scanned coupon QR into the order; false when the barcode is not one it takes.
    /// </summary>
    bool ProcessScannerResult(string barcode, IOrder order, IOperationService operationService);
}
