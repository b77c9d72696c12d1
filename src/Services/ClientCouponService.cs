/*
 * Talks to the coupon API over HTTP: each call is a POST of a JSON body to a path under the
 * configured host, and the JSON reply is read back into the requested type. Lists come from paged
 * list endpoints: GetAll keeps asking page after page, while GetCoupon asks for one item filtered
 * by number. A reply without a success status throws from EnsureSuccessStatusCode, so callers get
 * an exception instead of a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Client;
using Plugin.Sdk.Services;

namespace Plugin.App.Services;

/// <summary>
/// Client of the coupon API at <see cref="PluginConfiguration.HostName"/>.
/// </summary>
public class ClientCouponService : IClientCouponService, IDisposable
{
    /// <summary>
    /// Items asked for per page; a page with fewer items than this ends the paging in GetAll.
    /// </summary>
    private const int PageSize = 100;

    private readonly HttpClient _httpClient = new();
    private readonly string _hostName;

    public ClientCouponService(RemoteConfigurationService<PluginConfiguration> configurationService)
    {
        // The host name is read once, at construction, and kept for every later request.
        _hostName = configurationService.Get().HostName;
    }

    public Task<Coupon> SendCoupon(CreateCouponRequest request) =>
        Post<Coupon>("api/coupons", request);

    public Task<Coupon> UseCoupon(Guid couponId, IReadOnlyList<UpdateCouponRequest> request) =>
        Post<Coupon>($"api/coupons/{couponId}/use", request);

    public Task<Coupon> RefundCoupon(Guid couponId, IReadOnlyList<RefundCouponRequest> request) =>
        Post<Coupon>($"api/coupons/{couponId}/refund", request);

    public async Task<Coupon> GetCoupon(string number, CancellationToken cancellationToken)
    {
        // Page 1 with one item per page gives the first match of the number filter, or null
        // through FirstOrDefault when the list comes back empty.
        var request = new PaginationRequest<CouponFilters> { Page = 1, PerPage = 1, Filter = new CouponFilters { Number = number } };
        var response = await Post<PaginationResponse<Coupon>>("api/coupons/list", request, cancellationToken);
        return response.Items.FirstOrDefault();
    }

    public Task<IReadOnlyList<Coupon>> GetCoupons(CancellationToken cancellationToken) =>
        GetAll<Coupon, CouponFilters>("api/coupons/list", new CouponFilters(), cancellationToken);

    public Task<IReadOnlyList<MarketingCampaign>> GetMarketingCampaigns(CancellationToken cancellationToken) =>
        GetAll<MarketingCampaign, MarketingCampaignFilters>("api/marketing-campaigns/list", new MarketingCampaignFilters { IsActive = true }, cancellationToken);

    /// <summary>
    /// Asks for the pages from 1 until one comes back short.
    /// </summary>
    private async Task<IReadOnlyList<T>> GetAll<T, TFilter>(string path, TFilter filter, CancellationToken cancellationToken)
    {
        var items = new List<T>();
        // Example: 230 coupons come as pages of 100, 100 and 30, and the short third page ends the
        // loop with 230 items; with exactly 200, an empty third page is asked for and ends it.
        for (var page = 1; ; page++)
        {
            var request = new PaginationRequest<TFilter> { Page = page, PerPage = PageSize, Filter = filter };
            var response = await Post<PaginationResponse<T>>(path, request, cancellationToken);
            items.AddRange(response.Items);
            if (response.Items.Count < PageSize)
                return items;
        }
    }

    private async Task<T> Post<T>(string path, object body, CancellationToken cancellationToken = default)
    {
        using var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        // The token reaches both the send and the body read; the calls that pass none get default,
        // which never cancels.
        using var response = await _httpClient.PostAsync(StringHelper.FormatPath(_hostName, path), content, cancellationToken);
        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync(cancellationToken));
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
