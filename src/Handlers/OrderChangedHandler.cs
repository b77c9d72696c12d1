/*
 * Watches order change notifications and asks the sync service to send a new coupon for each order
 * whose status is Closed. Each success and each failure is logged with the order number and id.
 * The subscription is made in the constructor and held in a composite disposable until Dispose.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Serilog;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Handlers;

/// <summary>
/// Order changes handler.
/// </summary>
[Precreation]
public class OrderChangedHandler : IEventsHandler
{
    private readonly ISyncService _syncService;
    private readonly ILogger _logger;
    private readonly CompositeDisposable _disposable = new();

    /// <summary>
    /// .ctor
    /// </summary>
    public OrderChangedHandler(ILogger logger,
        ISyncService syncService,
        INotificationService notificationService)
    {
        _logger = logger;
        _syncService = syncService;

        notificationService
            .OrderChanged
            .WhereNotNull()
            .Where(x => x.Entity.Status == OrderStatus.Closed)
            .Subscribe(CloseOrderHandle)
            .DisposeWith(_disposable);
    }

    private void CloseOrderHandle(EntityChangedEventArgs<IOrder> entityChangedEventArgs)
    {
        // A failure is caught and logged here, so it does not leave this handler and reach the
        // notification stream.
        try
        {
            _syncService.SendNewCoupon(entityChangedEventArgs.Entity);
            // The success message is logged only after SendNewCoupon returns without throwing.
            _logger.Information("[{class}.{method}] order [{number}/{orderId}] is close. Send created coupon.",
                nameof(OrderChangedHandler),
                nameof(CloseOrderHandle),
                entityChangedEventArgs.Entity.Number,
                entityChangedEventArgs.Entity.Id);
        }
        catch (Exception ex)
        {
            _logger.WithoutSentry().Error(ex, "[{class}.{method}] Closed or send coupon data from order [{number}/{orderId}] is failed. {exMessage}",
                nameof(OrderChangedHandler),
                nameof(CloseOrderHandle),
                entityChangedEventArgs.Entity.Number,
                entityChangedEventArgs.Entity.Id, ex.Message);
        }
    }

    public void Dispose()
    {
        _disposable?.Dispose();
    }
}
