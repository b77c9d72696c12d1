// Stand-in for the coupon backend (an HTTP API that can't be had here): an ASP.NET Core minimal API
// that keeps coupons in memory and serves the endpoints that the plugin's ClientCouponService calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Plugin.App.Models.Client;

namespace CouponApi;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Builds the API; a first argument that is not an option is the path of the campaigns file.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var campaignsPath = Path.Combine(AppContext.BaseDirectory, "campaigns.json");
        if (args.Length > 0 && !args[0].StartsWith("--"))
        {
            campaignsPath = args[0];
            args = args[1..];
        }

        var store = new CouponStore(JsonConvert.DeserializeObject<List<MarketingCampaign>>(File.ReadAllText(campaignsPath)));
        var app = WebApplication.CreateBuilder(args).Build();
        app.MapPost("api/coupons/list", async (HttpRequest request) =>
            store.ListCoupons(await Read<PaginationRequest<CouponFilters>>(request)));
        app.MapPost("api/marketing-campaigns/list", async (HttpRequest request) =>
            store.ListCampaigns(await Read<PaginationRequest<MarketingCampaignFilters>>(request)));
        app.MapPost("api/coupons", async (HttpRequest request) =>
            store.Create(await Read<CreateCouponRequest>(request)));
        app.MapPost("api/coupons/{id:guid}/use", async (Guid id, HttpRequest request) =>
            store.Use(id, await Read<UpdateCouponRequest[]>(request)));
        app.MapPost("api/coupons/{id:guid}/refund", async (Guid id, HttpRequest request) =>
            store.Refund(id, await Read<RefundCouponRequest[]>(request)));
        return app;
    }

    private static async Task<T> Read<T>(HttpRequest request) =>
        JsonConvert.DeserializeObject<T>(await new StreamReader(request.Body).ReadToEndAsync());
}
