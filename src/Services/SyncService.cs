/*
 * Keeps local copies of coupons, marketing campaigns, coupons in use and pending coupon creations
 * in DynamicData source caches. Each cache change is written to storage, and the caches feed
 * read-only collections, filtered or sorted. Changes come from message bus events, from
 * order-driven calls (create, use, refund, send) and from a full reload from the coupon service,
 * which runs on Start and once ten minutes after construction. Failed service calls are written to
 * the storage queue and mirrored in an in-memory queue that a timer drains one item per tick.
 * Start loads stored state and begins draining; Dispose cancels the token and tears down every
 * subscription.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Binding;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Polly;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Services;

public class SyncService : ISyncService, IDisposable
{
    private readonly ILogger _logger;
    private readonly IClientCouponService _couponService;
    private readonly IStorageService _db;
    private readonly Resto.Front.Api.IOperationService _operationService;
    private readonly IMessageBusHandler _busHandler;

    private PluginConfiguration _pluginConfiguration;

    /// <summary>
    /// Bound from the source caches with a reset threshold of 25: a change set larger than that
    /// resets the collection instead of applying each change.
    /// </summary>
    private readonly ReadOnlyObservableCollection<Coupon> _coupons;
    private readonly ReadOnlyObservableCollection<MarketingCampaign> _marketingCampaigns;
    private readonly ReadOnlyObservableCollection<Coupon> _usingCoupons;
    private readonly ReadOnlyObservableCollection<CouponCreate> _newCoupons;

    public ReadOnlyObservableCollection<Coupon> Coupons => _coupons;
    public ReadOnlyObservableCollection<MarketingCampaign> MarketingCampaigns => _marketingCampaigns;
    public ReadOnlyObservableCollection<Coupon> UsingCoupons => _usingCoupons;
    public ReadOnlyObservableCollection<CouponCreate> NewCoupons => _newCoupons;

    private readonly CompositeDisposable _disposables = new CompositeDisposable();
    private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

    /// <summary>
    /// Coupon and campaign caches are keyed by Id, but pending creations are keyed by OrderId, so
    /// an order holds at most one pending coupon.
    /// </summary>
    private readonly ISourceCache<Coupon, Guid> _couponsSourceCache = new SourceCache<Coupon, Guid>(x => x.Id);
    private readonly ISourceCache<MarketingCampaign, Guid> _marketingCampaignSourceCache = new SourceCache<MarketingCampaign, Guid>(x => x.Id);
    private readonly ISourceCache<Coupon, Guid> _usingCouponsSourceCache = new SourceCache<Coupon, Guid>(x => x.Id);
    private readonly ISourceCache<CouponCreate, Guid> _newCouponsSourceCache = new SourceCache<CouponCreate, Guid>(x => x.OrderId);

    /// <summary>
    /// In-memory mirror of the stored queue; items enter it through _db.Enqueue or through Restart
    /// reading the stored queue.
    /// </summary>
    private ConcurrentQueue<QueueItem> _errorQueue = new ConcurrentQueue<QueueItem>();

    public SyncService(ILogger logger, RemoteConfigurationService<PluginConfiguration> configurationService,
        IClientCouponService couponService, IStorageService db, IMessageBusHandler busHandler,
        Resto.Front.Api.IOperationService operationService)
    {
        _logger = logger;
        // Configuration is read once here, and the field is not reassigned anywhere in this class.
        _pluginConfiguration = configurationService.Get();
        _couponService = couponService;
        _busHandler = busHandler;
        _db = db;
        _operationService = operationService;
        // The handler sits after the filter, so it sees only non-deleted coupons. A coupon updated
        // to Deleted comes out of the filter as a Remove, which deletes it from storage.
        _couponsSourceCache
            .Connect()
            .Filter(x => x.Status != CouponStatus.Deleted)
            .Bind(out _coupons, 25)
            .DisposeMany()
            .Subscribe(CouponCollectionHandle)
            .DisposeWith(_disposables);


        // Campaigns are exposed sorted by CreateAt, oldest first.
        _marketingCampaignSourceCache
            .Connect()

            .SortBy(x => x.CreateAt, SortDirection.Ascending, SortOptimisations.None, 100)
            .Bind(out _marketingCampaigns, 25)
            .DisposeMany()
            .Subscribe(MarketingCampaignCollectionHandle)
            .DisposeWith(_disposables);


        // Coupons in use are only bound and logged, never persisted.
        _usingCouponsSourceCache
            .Connect()
            .Bind(out _usingCoupons, 25)
            .DisposeMany()
            .Subscribe(UsingCouponsHandle)
            .DisposeWith(_disposables);


        // Pending creations are persisted, so an unsent coupon request is kept in storage.
        _newCouponsSourceCache
            .Connect()
            .Bind(out _newCoupons, 25)
            .DisposeMany()
            .Subscribe(NewCouponHandle)
            .DisposeWith(_disposables);

        Init();
    }


    private void Init()
    {
        _busHandler.CouponHandle.Subscribe(CouponHandler).DisposeWith(_disposables);
        _busHandler.MarketingCampaignHandle.Subscribe(MarketingCampaignHandler).DisposeWith(_disposables);

        // Observable.Timer with a single delay fires once, so this refresh runs a single time ten
        // minutes after construction and does not repeat.
        Observable.Timer(10.Minutes()).Subscribe(_ => { Observable.StartAsync(async () => { await UpdateCouponsFromService(_cancellationTokenSource.Token); }); })
            .DisposeWith(_disposables);
    }


    /// <summary>
    /// Create and Update both upsert. Delete removes by key, which the cache pipeline then turns
    /// into a storage delete. Other event values are ignored.
    /// </summary>
    private void CouponHandler(MessageEvent<Coupon> @event)
    {
        switch (@event.Event)
        {
            case SyncEvent.Create:
            case SyncEvent.Update:
                _couponsSourceCache.AddOrUpdate(@event.Data);
                break;
            case SyncEvent.Delete:
                _couponsSourceCache.Remove(@event.Data.Id);
                break;
        }
    }

    private void MarketingCampaignHandler(MessageEvent<MarketingCampaign> @event)
    {
        if (@event.Event is SyncEvent.Create or SyncEvent.Update)
        {
            _marketingCampaignSourceCache.AddOrUpdate(@event.Data);
        }

        if (@event.Event == SyncEvent.Delete)
        {
            _marketingCampaignSourceCache.Remove(@event.Data.Id);
        }
    }

    /// <summary>
    /// Writes one log line per change, with its reason and coupon number; nothing else is done.
    /// </summary>
    private void UsingCouponsHandle(IChangeSet<Coupon, Guid> changes)
    {
        foreach (var change in changes)
        {
            _logger.Information("[{class}.{method}.{event}]: {coupon}", nameof(SyncService), nameof(UsingCouponsHandle), change.Reason, change.Current.Number);
        }
    }


    /// <summary>
    /// Mirrors cache changes into storage. A Remove here can come from an explicit removal or from
    /// the filter dropping a coupon whose status became Deleted.
    /// </summary>
    private void CouponCollectionHandle(IChangeSet<Coupon, Guid> changes)
    {
        foreach (var change in changes)
        {
            switch (change.Reason)
            {
                case ChangeReason.Add:
                case ChangeReason.Update:
                    _db.Coupons.Upsert(change.Current);
                    break;
                case ChangeReason.Remove:
                    _db.Coupons.Delete(change.Key);
                    break;
            }
        }
    }

    private void MarketingCampaignCollectionHandle(IChangeSet<MarketingCampaign, Guid> changes)
    {
        foreach (var change in changes)
        {
            switch (change.Reason)
            {
                case ChangeReason.Add:
                case ChangeReason.Update:
                    _db.Campaigns.Upsert(change.Current);
                    break;
                case ChangeReason.Remove:
                    _db.Campaigns.Delete(change.Key);
                    break;
            }
        }
    }

    private void NewCouponHandle(IChangeSet<CouponCreate, Guid> changes)
    {
        foreach (var change in changes)
        {
            switch (change.Reason)
            {
                case ChangeReason.Add:
                case ChangeReason.Update:
                    _db.CouponCreates.Upsert(change.Current);
                    break;
                case ChangeReason.Remove:
                    _db.CouponCreates.Delete(change.Key);
                    break;
            }
        }
    }
    
    /// <summary>
    /// Each tick sends at most one queued item, so the queue empties at one item per period. With
    /// the 10-second period, 60 items take ten minutes if all succeed. The error callback only
    /// covers failures of the interval stream itself.
    /// </summary>
    private void ErrorQueueCollectionHandle(TimeSpan period)
    {
        Observable
            .Interval(period)
            .Subscribe(SendErrorEvent, ex => { _logger.WithoutSentry().Error(ex, "[{service}.{method}] Send error event stream failed", nameof(SyncService), nameof(ErrorQueueCollectionHandle)); })
            .DisposeWith(_disposables);
    }

    /// <summary>
    /// The stored record is deleted before the service call. On failure the catch block writes a
    /// fresh record through _db.Enqueue and puts the returned item at the back of the in-memory
    /// queue.
    /// </summary>
    private void SendErrorEvent(long l)
    {
        if (!_errorQueue.TryDequeue(out var queueItem))
        {
            return;
        }

        try
        {
            _db.Queue.Delete(queueItem.Id);
            Coupon coupon;
            switch (queueItem.Type)
            {
                case QueueType.Create:
                    // Service calls are blocked on synchronously, so a slow call holds up this
                    // tick.
                    coupon = _couponService.SendCoupon(queueItem.GetPayload<CreateCouponRequest>()).GetAwaiter().GetResult();
                    break;
                case QueueType.Update:
                    coupon = _couponService.UseCoupon(queueItem.CouponId, queueItem.GetPayload<IReadOnlyList<UpdateCouponRequest>>()).GetAwaiter()
                        .GetResult();
                    break;
                case QueueType.Refund:
                    coupon = _couponService.RefundCoupon(queueItem.CouponId, queueItem.GetPayload<IReadOnlyList<RefundCouponRequest>>())
                        .GetAwaiter()
                        .GetResult();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // A null result leaves the cached coupon unchanged.
            if (coupon == null)
            {
                return;
            }

            _couponsSourceCache.AddOrUpdate(coupon);
        }
        catch (Exception e)
        {
            _logger.WithoutSentry().Error(e, "[{method}] Send error event {@event} failed", nameof(SendErrorEvent), queueItem);
            // Create and Refund items are re-queued with no limit. An Update is re-queued only if
            // the coupon is cached, its status is Using or Used, and it was created less than a
            // day ago. A coupon created 30 hours ago, or one missing from the cache, is dropped
            // after a failure.
            switch (queueItem.Type)
            {
                case QueueType.Create:
                    _errorQueue.Enqueue(
                        _db.Enqueue(queueItem.GetPayload<CreateCouponRequest>(), queueItem.CouponId, QueueType.Create)
                    );
                    break;
                case QueueType.Update:
                    var request = queueItem.GetPayload<IReadOnlyList<UpdateCouponRequest>>();
                    var coupon = _couponsSourceCache.Lookup(queueItem.CouponId);
                    if (coupon.HasValue && coupon.Value.Status is CouponStatus.Using or CouponStatus.Used && DateTimeOffset.UtcNow - coupon.Value.CreateAt < TimeSpan.FromDays(1))
                    {
                        _errorQueue.Enqueue(
                            _db.Enqueue(request, queueItem.CouponId, QueueType.Update)
                        );
                    }

                    break;
                case QueueType.Refund:
                    _errorQueue.Enqueue(
                        _db.Enqueue(queueItem.GetPayload<IReadOnlyList<RefundCouponRequest>>(), queueItem.CouponId, QueueType.Refund)
                    );
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }

    /// <summary>
    /// Adding a second coupon for the same order replaces the first, because the cache key is
    /// OrderId.
    /// </summary>
    public void AddNewCoupon(CouponCreate coupon)
    {

        _logger?.Information("[{class}.{method}] adding new coupon {@coupon}", nameof(SyncService), nameof(AddNewCoupon), coupon);
        
        _newCouponsSourceCache.AddOrUpdate(coupon);
    }

    /// <summary>
    /// Fire-and-forget: the method returns before the send finishes, and any failure is only
    /// logged.
    /// </summary>
    public void SendNewCoupon(IOrder order)
    {
        Observable.FromAsync(() => SendNewCouponAsync(order)).Subscribe(_ => { }, ex => { _logger.WithoutSentry().Error(ex, "[{class}.{method}] Failed to send coupon from order [{number}/{orderId}]", nameof(SyncService), nameof(SendNewCoupon),order.Number, order.Id); });
    }

    /// <summary>
    /// If there is no pending entry for the order, nothing is sent. The pending entry is removed
    /// only after a successful send, so on failure it stays in the cache and in storage. It is not
    /// added to the retry queue.
    /// </summary>
    private async Task SendNewCouponAsync(IOrder order)
    {
        var couponCreate = NewCoupons.FirstOrDefault(x => x.OrderId == order.Id);
        if (couponCreate == null)
        {
            return;
        }

        var coupon = await _couponService.SendCoupon(couponCreate.CouponRequest);
        _couponsSourceCache.AddOrUpdate(coupon);
        _newCouponsSourceCache.Remove(order.Id);
    }

    public Coupon GetCoupon(string couponNumber)
    {
        try
        {
            // Compares case-insensitively against the local non-deleted coupons before asking the
            // service.
            var coupon = Coupons.FirstOrDefault(x => x.Number.ToLower().Equals(couponNumber.ToLower()));
            // A null from the service becomes an exception, which the catch turns into a null
            // return. Callers therefore get null both when the service returns nothing and when a
            // call throws.
            coupon ??= _couponService.GetCoupon(couponNumber, _cancellationTokenSource.Token).GetAwaiter().GetResult()
                       ?? throw new Exception("Unable to verify coupon due to a service error. Please try again.");
            return coupon;
        }
        catch (Exception e)
        {
            _logger.Error(e, "[{class}.{method}] GetCoupon failed", nameof(SyncService), nameof(GetCoupon));
            return null;
        }
    }

    /// <summary>
    /// Only campaigns present in the local cache are used. If no requested Id matches, null is
    /// returned without calling the service.
    /// </summary>
    public string CreateCoupon(IOrder order, Guid[] marketingCampaignIds)
    {
        Coupon coupon = null;
        var campaigns = _marketingCampaignSourceCache.Items.Where(x => marketingCampaignIds.Contains(x.Id)).ToImmutableList();
        if (!campaigns.Any())
        {
            return null;
        }

        var request = CouponHelper.CreateCoupon(order, campaigns, _pluginConfiguration.TerminalId);
        try
        {
            _logger.Debug("[{method}] Generate new coupon {@coupon} for marketing campaign {@m}", nameof(CreateCoupon), request, campaigns.Select(s => s.Name).ToArray());
            coupon = _couponService.SendCoupon(request).GetAwaiter().GetResult();
            _couponsSourceCache.AddOrUpdate(coupon);
            // On success the number assigned by the service is returned.
            return coupon.Number;
        }
        catch (Exception e)
        {
            _logger.Error(e, e.Message);
            // The request is queued with the Id of coupon if one was assigned, otherwise
            // Guid.Empty. The locally generated request.Number is returned, so the caller gets a
            // number before the service has the coupon.
            _errorQueue.Enqueue(
                _db.Enqueue(request, coupon?.Id ?? default, QueueType.Create)
            );
            return request.Number;
        }
    }

    public void UpdateCoupon(Guid couponId, string orderNumber, IReadOnlyList<Position> positions)
    {
        // One usage entry is built per position, all carrying the same order number and terminal.
        var request = positions.Select(position => new UpdateCouponRequest()
        {
            MarketingCampaignId = position.MarketingCampaignId,
            UsageCount = position.SelectedCount,
            UsageOrderNumber = orderNumber,
            UsageTerminalId = _pluginConfiguration.TerminalId
        }).ToImmutableList();

        try
        {
            _logger.Debug("[{method}] Send update coupon {@coupon}", nameof(UpdateCoupon), request);
            var coupon = _couponService.UseCoupon(couponId, request).GetAwaiter().GetResult();
            _couponsSourceCache.AddOrUpdate(coupon);
        }
        catch (Exception e)
        {
            _logger.Error(e, e.Message);
            // On failure the usage is applied to the cached coupon right away, so local state
            // shows the use while the queued request waits. The request is queued whether or not
            // the coupon is cached.
            var cacheCoupon = _couponsSourceCache.Lookup(couponId);
            if (cacheCoupon.HasValue)
            {
                foreach (var position in positions)
                {
                    cacheCoupon.Value.Usage(new UsageCoupon()
                    {
                        MarketingCampaignId = position.MarketingCampaignId,
                        UsageCount = position.SelectedCount,
                        UsageTerminalId = _pluginConfiguration.TerminalId,
                        UsageOrderNumber = orderNumber
                    });
                }

                _couponsSourceCache.AddOrUpdate(cacheCoupon.Value);
            }

            _errorQueue.Enqueue(
                _db.Enqueue(request, couponId, QueueType.Update)
            );
        }
    }

    public void RefundCoupon(Coupon coupon, IOrder order)
    {
        // Only the coupon's campaigns that are present in the campaign collection are kept; the
        // rest produce null and are filtered out below.
        var marketing = _marketingCampaigns.Where(x => coupon.Campaigns.Select(s => s.MarketingCampaignId).Contains(x.Id)).ToDictionary(x => x.Id);
        var positions = order.GetPositionList();
        var request = coupon.Campaigns.Select(c =>
        {
            if (!marketing.TryGetValue(c.MarketingCampaignId, out var value))
            {
                return null;
            }

            // The refund count is the order quantity summed over the campaign's redeem positions.
            // With RedeemPosition [A, B] and an order holding A:2 and C:1, the count is 2.
            var count = value.RedeemPosition.Sum(sku => positions.TryGetValue(sku, out var amount) ? amount : 0);
            return new RefundCouponRequest()
            {
                MarketingCampaignId = c.MarketingCampaignId,
                UsageOrderNumber = order.Number.ToString(),
                UsageTerminalId = _pluginConfiguration.TerminalId,
                UsageCount = count
            };
        }).Where(x=>x!=null).ToImmutableList();

        try
        {
            _logger.Debug("[{method}] Send update coupon {@coupon}", nameof(RefundCoupon), request);
            var newCoupon = _couponService.RefundCoupon(coupon.Id, request).GetAwaiter().GetResult();
            _couponsSourceCache.AddOrUpdate(newCoupon);
        }
        catch (Exception e)
        {
            // On failure the request is queued for retry without any change to the cached coupon.
            _logger.Error(e, e.Message);
            _errorQueue.Enqueue(
                _db.Enqueue(request, coupon.Id, QueueType.Refund)
            );
        }
    }

    private void Restart()
    {
        // Re-adding stored coupons and campaigns to the caches passes them through the pipelines,
        // which upsert them back into storage.
        var coupons = _db.Coupons.FindAll();
        _couponsSourceCache.AddOrUpdate(coupons);

        var campaigns = _db.Campaigns.FindAll();
        _marketingCampaignSourceCache.AddOrUpdate(campaigns);


        // Stored queue items are loaded oldest first, so retries keep their original order.
        var queue = _db.Queue.FindAll().OrderBy(x => x.CreatedAt);
        foreach (var queueItem in queue)
        {
            _errorQueue.Enqueue(queueItem);
        }

        // Every call starts another drain interval.
        ErrorQueueCollectionHandle(10.Seconds());
    }

    public void Start()
    {
        
        // Stored state is loaded synchronously before the remote refresh starts, so the
        // collections are filled even when the service is unreachable.
        Restart();
        try
        {
            // The refresh is started without awaiting, so this try block only catches failures in
            // starting it, not in the refresh itself.
            Observable.StartAsync(() => UpdateCouponsFromService(_cancellationTokenSource.Token));
            _logger.Information("[{method}] Sync coupon started", nameof(Start));
        }
        catch (Exception e)
        {
            _logger.Error(e, e.Message);
        }
    }

    private async Task UpdateCouponsFromService(CancellationToken cancellationToken = default)
    {
        // Retries every 30 seconds with no attempt limit, logging the attempt count. Because
        // campaigns are fetched inside the same delegate, a campaign failure also refetches
        // coupons.
        await Policy.Handle<Exception>().WaitAndRetryForeverAsync(
            _ => 30.Seconds(), (ex, count, _) => { _logger.Warning(ex, "[{r}][{method}] start plugin failed - {ex}", count, nameof(Start), ex.Message); }
        ).ExecuteAsync(async () =>
        {
            var coupons = await _couponService.GetCoupons(cancellationToken);

            // An empty result keeps the existing data. A non-empty result replaces it: clearing
            // the cache deletes each coupon from storage through the pipeline, DeleteAll removes
            // any leftovers, then the fresh list is added and persisted.
            if (coupons.Any())
            {
                _couponsSourceCache.Clear();
                _db.Coupons.DeleteAll();
                _couponsSourceCache.AddOrUpdate(coupons);
            }

            var campaigns = await _couponService.GetMarketingCampaigns(cancellationToken);
            if (campaigns.Any())
            {
                _marketingCampaignSourceCache.Clear();
                _db.Campaigns.DeleteAll();
                _marketingCampaignSourceCache.AddOrUpdate(campaigns);
            }
        });
    }

    /// <summary>
    /// The order argument is not used; the coupon only enters the in-use cache, which logs the
    /// change.
    /// </summary>
    public void UsingCoupon(Coupon coupon, IOrder order)
    {
        _usingCouponsSourceCache.AddOrUpdate(coupon);
    }

    public void UnUsingCoupon(Coupon coupon, IOrder order)
    {
        // Removes by the key of the given coupon, that is its Id.
        _usingCouponsSourceCache.Remove(coupon);
    }

    public  void Dispose()
    {
        // Cancelling first lets in-flight service calls holding the token observe cancellation
        // before the timers and subscriptions are disposed.
        _cancellationTokenSource?.Cancel();
        _disposables.Dispose();
    }
}
