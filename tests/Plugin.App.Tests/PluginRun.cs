/*
 * Builds one full environment per test: a free loopback port for the coupon API, a config.json in
 * the test folder pointing at it and at RabbitMQ on localhost, the host as PluginContext, and a
 * plugin over a fresh coupons.db. Restart, StopApi and QueuedCalls let tests reach the offline
 * paths, and WaitFor polls for work the plugin does in the background. Tests run one at a time
 * because every run shares config.json, coupons.db and PluginContext's static properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FrontHost;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Services;
using Plugin.Sdk.Services;
using RabbitMQ.Client;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.App.Tests;

/// <summary>
/// The plugin as iikoFront runs it: FrontHost's host, <see cref="CouponPlugin"/> from the test's folder,
/// the coupon API stand-in on a free port and RabbitMQ on localhost.
/// </summary>
public sealed class PluginRun : IDisposable
{
    public static readonly Guid Coffee = Guid.Parse("0f8a1c52-6d3e-4b7a-9e21-5c4d8b7a6f10");
    public static readonly Guid Lunch = Guid.Parse("1e9b2d63-7e4f-4c8b-8f32-6d5e9c8b7a21");
    public static readonly string DbPath = Path.Combine(AppContext.BaseDirectory, "coupons.db");

    private readonly string _url;
    private WebApplication _api;

    public Host Host { get; } = new();
    public CouponPlugin Plugin { get; private set; }
    public ISyncService Sync => Plugin.SyncService;
    public ClientCouponService Client { get; }

    public PluginRun()
    {
        // Port 0 lets the system pick a free port; the listener is stopped at once so that the API
        // can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var configPath = Path.Combine(AppContext.BaseDirectory, "config.json");
        File.WriteAllText(configPath, JsonConvert.SerializeObject(new PluginConfiguration
        {
            HostName = _url, MessageBusAddress = "localhost", MessageBusPort = 5672,
            MessageBusLogin = "guest", MessageBusPassword = "guest", TerminalId = Guid.NewGuid()
        }));
        // The client reads the same config file, so it reaches the API at the chosen URL directly,
        // and tests can set up and check coupons apart from the plugin.
        Client = new ClientCouponService(new RemoteConfigurationService<PluginConfiguration>(configPath));
        // These are set before Restart creates the plugin, in the same order that Program.cs uses.
        PluginContext.Operations = Host;
        PluginContext.Notifications = Host;
        StartApi();
        Restart(freshDb: true);
    }

    public void StartApi()
    {
        _api = CouponApi.Program.Build(["--urls", _url]);
        _api.StartAsync().GetAwaiter().GetResult();
    }

    public void StopApi()
    {
        _api.StopAsync().GetAwaiter().GetResult();
        // Null marks the API as down: Restart then skips its wait and Dispose skips stopping it.
        _api = null;
    }

    /// <summary>
    /// Disposes the plugin and creates it again; with the API up, waits until its first fetch is done.
    /// </summary>
    public void Restart(bool freshDb = false)
    {
        // Plugin is null on the first call; the old plugin is disposed before the db file is
        // deleted or reopened.
        Plugin?.Dispose();
        if (freshDb)
            File.Delete(DbPath);
        Plugin = new CouponPlugin();
        // The wait is for both campaigns from the first fetch; with the API down nothing is
        // fetched, so there is nothing to wait for.
        if (_api != null)
            WaitFor(() => Sync.MarketingCampaigns.Count == 2);
    }

    public IOrder Order(int number, string items)
    {
        Host.Execute($"order {number} {items}");
        return Host.Orders[number];
    }

    /// <summary>
    /// The calls queued in coupons.db; the plugin is disposed to open it.
    /// </summary>
    public List<QueueItem> QueuedCalls()
    {
        // The plugin stays disposed afterwards, so a test that goes on must call Restart.
        Plugin.Dispose();
        using var db = new StorageService(DbPath);
        return [.. db.Queue.FindAll()];
    }

    public static void Publish(string exchange, string message)
    {
        using var connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection();
        using var channel = connection.CreateModel();
        channel.BasicPublish(exchange, string.Empty, null, Encoding.UTF8.GetBytes(message));
    }

    public static void WaitFor(Func<bool> condition, int seconds = 15)
    {
        // The condition is checked every 100 ms until the deadline; the final Assert makes a
        // timeout fail the test instead of returning quietly.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100))
        {
            try
            {
                if (condition())
                    return;
            }
            catch (InvalidOperationException)
            {
                // a collection changed while it was read: ask again
            }
        }

        Assert.True(condition());
    }

    public void Dispose()
    {
        Plugin.Dispose();
        Client.Dispose();
        if (_api != null)
            StopApi();
    }
}
