/*
 * Listens to two RabbitMQ fanout exchanges and turns each message into a typed change event pushed
 * to subscribers of CouponHandle or MarketingCampaignHandle. The constructor connects, opens one
 * channel and binds one queue per exchange. If any of those steps throws, the error is logged and
 * the handler keeps no working connection, so the observables get no messages from it. A message
 * that fails to deserialize, or whose subscriber throws, is logged and dropped.
 */
using System;
using System.Reactive.Subjects;
using System.Text;
using Newtonsoft.Json;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Client;
using Plugin.App.Models.Sync;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;

namespace Plugin.App.Services;

/// <summary>
/// Changes of coupons and campaigns from the RabbitMQ fanout exchanges <c>coupon</c> and <c>marketing_campaign</c>.
/// </summary>
public class MessageBusHandler : IMessageBusHandler, IDisposable
{
    private readonly ILogger _logger;
    private readonly Subject<MessageEvent<Coupon>> _couponHandle = new();
    private readonly Subject<MessageEvent<MarketingCampaign>> _marketingCampaignHandle = new();
    private readonly IConnection _connection;
    private readonly IModel _channel;

    public IObservable<MessageEvent<Coupon>> CouponHandle => _couponHandle;
    public IObservable<MessageEvent<MarketingCampaign>> MarketingCampaignHandle => _marketingCampaignHandle;

    public MessageBusHandler(ILogger logger, RemoteConfigurationService<PluginConfiguration> configurationService)
    {
        _logger = logger;
        var configuration = configurationService.Get();
        try
        {
            // Only the host part of the configured address is used; the port comes from its own
            // setting.
            StringHelper.TryNormalize(configuration.MessageBusAddress, out _, out var host);
            // AutomaticRecoveryEnabled lets the client reconnect and restore the channel and its
            // consumers after the connection drops.
            var factory = new ConnectionFactory
            {
                HostName = host,
                Port = configuration.MessageBusPort,
                UserName = configuration.MessageBusLogin,
                Password = configuration.MessageBusPassword,
                AutomaticRecoveryEnabled = true
            };
            _connection = factory.CreateConnection();
            _channel = _connection.CreateModel();
            Consume("coupon", _couponHandle);
            Consume("marketing_campaign", _marketingCampaignHandle);
        }
        catch (Exception ex)
        {
            _logger.WithoutSentry().Error(ex, "[{class}.{method}] message bus {host} is unreachable, no live updates. {exMessage}",
                nameof(MessageBusHandler), nameof(MessageBusHandler), configuration.MessageBusAddress, ex.Message);
        }
    }

    private void Consume<T>(string exchange, IObserver<MessageEvent<T>> observer)
    {
        _channel.ExchangeDeclare(exchange, ExchangeType.Fanout, durable: true);
        // QueueDeclare with no arguments makes a server-named, exclusive, auto-delete queue, so
        // each plugin instance gets its own copy of every fanout message and the queue goes away
        // with the connection.
        var queue = _channel.QueueDeclare().QueueName;
        // A fanout exchange ignores the routing key, hence the empty string.
        _channel.QueueBind(queue, exchange, string.Empty);
        var consumer = new EventingBasicConsumer(_channel);
        consumer.Received += (_, args) =>
        {
            // The body is read as UTF-8 JSON shaped as an event kind plus the entity under data.
            var message = Encoding.UTF8.GetString(args.Body.Span);
            try
            {
                // Subject.OnNext calls subscribers synchronously on the consumer thread, so a
                // subscriber's exception lands in the catch below.
                observer.OnNext(JsonConvert.DeserializeObject<MessageEvent<T>>(message));
            }
            catch (Exception ex)
            {
                _logger.WithoutSentry().Error(ex, "[{class}.{method}] message {message} from {exchange} is dropped. {exMessage}",
                    nameof(MessageBusHandler), nameof(Consume), message, exchange, ex.Message);
            }
        };
        // With automatic acknowledgement, the broker counts a message as done once delivered, so a
        // dropped message is not sent again.
        _channel.BasicConsume(queue, true, consumer);
    }

    public void Dispose()
    {
        // Null-conditional because the constructor may have failed before the connection or
        // channel existed.
        _channel?.Dispose();
        _connection?.Dispose();
        _couponHandle.Dispose();
        _marketingCampaignHandle.Dispose();
    }
}
