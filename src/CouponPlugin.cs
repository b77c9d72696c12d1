/*
 * Builds the coupon plugin when the host creates it. It places the configuration file and the
 * LiteDB file beside the plugin's own assembly, and hands the configuration to the API client, the
 * message bus handler and the sync service. It then hooks the order and barcode handlers to the
 * host's notifications, starts the sync and keeps the objects it disposes in one composite for
 * Dispose.
 */
using System.IO;
using System.Reactive.Disposables;
using Plugin.App.Handlers;
using Plugin.App.Interfaces;
using Plugin.App.Services;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Serilog;
using Serilog.Events;

namespace Plugin.App;

/// <summary>
/// The coupon plugin that iikoFront creates: joins the services and the handlers and starts the sync.
/// </summary>
public class CouponPlugin : IFrontPlugin
{
    private readonly CompositeDisposable _disposables;

    /// <summary>
    /// Coupons and campaigns, for whoever issues, redeems or refunds coupons.
    /// </summary>
    public ISyncService SyncService { get; }

    public CouponPlugin()
    {
        // Folder of the plugin assembly, so config.json and coupons.db are found wherever the host
        // loads the plugin from.
        var folder = Path.GetDirectoryName(typeof(CouponPlugin).Assembly.Location);
        var logger = new LoggerConfiguration()
            .WriteTo.Console(standardErrorFromLevel: LogEventLevel.Verbose)
            .CreateLogger();
        var configurationService = new RemoteConfigurationService<PluginConfiguration>(Path.Combine(folder, "config.json"));
        var storageService = new StorageService(Path.Combine(folder, "coupons.db"));
        var clientCouponService = new ClientCouponService(configurationService);
        var messageBusHandler = new MessageBusHandler(logger, configurationService);
        var syncService = new SyncService(logger, configurationService, clientCouponService, storageService,
            messageBusHandler, PluginContext.Operations);
        var marketingService = new MarketingService(logger, syncService);
        var orderChangedHandler = new OrderChangedHandler(logger, syncService, PluginContext.Notifications);
        var barcodeScanHandler = new BarcodeScanHandler(logger, marketingService, PluginContext.Notifications);

        // CompositeDisposable disposes in the order added, so the handlers stop before the sync
        // service, message bus, HTTP client, database and logger that they use.
        _disposables = new CompositeDisposable(barcodeScanHandler, orderChangedHandler, syncService,
            messageBusHandler, clientCouponService, storageService, logger);
        SyncService = syncService;
        // Start runs inside the constructor, so syncing begins as soon as the host creates the
        // plugin and after SyncService is already set.
        syncService.Start();
    }

    public void Dispose()
    {
        _disposables.Dispose();
    }
}
