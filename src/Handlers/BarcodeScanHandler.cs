/*
 * Passes each barcode scanned while an order is being edited to the marketing service, along with
 * the order and its operation service, and returns the service's boolean result to the
 * notification. The view manager that comes with the scan is not used.
 */
using System;
using System.Reactive.Disposables;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Handlers;

[Precreation]
public class BarcodeScanHandler : IEventsHandler
{
    private readonly ILogger _logger;
    private readonly IMarketingService _marketingService;
    private readonly CompositeDisposable _disposables = new();

    public BarcodeScanHandler(ILogger logger, IMarketingService marketingService,
        INotificationService notificationService)
    {
        _logger = logger;
        _marketingService = marketingService;
        // The subscription starts in the constructor and is kept in the composite disposable, so
        // Dispose ends it.
        notificationService.OrderEditBarcodeScanned.Subscribe(ScanHandler).DisposeWith(_disposables);
    }

    private bool ScanHandler((string barcode, IOrder order, IOperationService operationService, IViewManager viewManager) args)
    {
        return _marketingService.ProcessScannerResult(args.barcode, args.order, args.operationService);
    }

    /// <summary>
    /// <inheritdoc cref="IDisposable.Dispose"/>
    /// </summary>
    public void Dispose()
    {
        _disposables.Dispose();
    }
}
