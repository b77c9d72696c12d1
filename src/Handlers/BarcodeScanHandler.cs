using System;
using System.Reactive.Disposables;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Serilog;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Handlers;

[Precreation]
public class BarcodeScanHandler : IEventsHandler
{
    private readonly ILogger _logger;
    private readonly Interfaces.IMarketingService _marketingService;
    private readonly CompositeDisposable _disposables = new();

    public BarcodeScanHandler(ILogger logger, Interfaces.IMarketingService marketingService,
        INotificationService notificationService)
    {
        _logger = logger;
        _marketingService = marketingService;
        notificationService.OrderEditBarcodeScanned.Subscribe(ScanHandler).DisposeWith(_disposables);
    }

    private bool ScanHandler((string barcode, global::Resto.Front.Api.Data.Orders.IOrder order, IOperationService operationService, global::Resto.Front.Api.UI.IViewManager viewManager) args)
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
