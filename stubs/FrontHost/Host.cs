// Stand-in for iikoFront, the host program: its orders, the events it raises and the commands
// that play a cashier: order <n> <article>=<amount> ..., scan <n> <barcode>, close <n>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace FrontHost;

/// <summary>
/// iikoFront's services and orders.
/// </summary>
public class Host : INotificationService, IOperationService, IBarcodeScannedEvent
{
    private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new();
    private readonly List<Func<(string barcode, IOrder order, IOperationService os, IViewManager vm), bool>> _scanHandlers = new();
    private readonly Dictionary<int, Order> _orders = new();

    public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;
    public IBarcodeScannedEvent OrderEditBarcodeScanned => this;
    public IReadOnlyDictionary<int, Order> Orders => _orders;

    public IDisposable Subscribe(Func<(string barcode, IOrder order, IOperationService os, IViewManager vm), bool> handler)
    {
        _scanHandlers.Add(handler);
        return Disposable.Create(() => _scanHandlers.Remove(handler));
    }

    /// <summary>
    /// Runs one command and returns its answer.
    /// </summary>
    public string Execute(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 2 || !int.TryParse(words[1], out var number))
            return $"unknown command: {line}";
        if (words[0] == "order")
            return Open(number, words[2..]);
        if (!_orders.TryGetValue(number, out var order))
            return $"unknown order: {number}";

        switch (words[0])
        {
            case "scan" when words.Length == 3:
                return _scanHandlers.ToArray().Any(h => h((words[2], order, this, null))) ? "handled" : "not handled";
            case "close":
                order.Status = OrderStatus.Closed;
                _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
                return $"order {number} closed";
            default:
                return $"unknown command: {line}";
        }
    }

    private string Open(int number, string[] items)
    {
        var order = new Order { Id = _orders.TryGetValue(number, out var old) ? old.Id : Guid.NewGuid(), Number = number };
        foreach (var item in items)
        {
            var parts = item.Split('=');
            if (parts.Length != 2 || !decimal.TryParse(parts[1], CultureInfo.InvariantCulture, out var amount))
                return $"bad item: {item}";
            order.ProductItems.Add(new OrderProductItem(new Product(parts[0]), amount));
        }

        _orders[number] = order;
        _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
        return $"order {number} opened with {order.ProductItems.Count} items";
    }
}

/// <summary>
/// An order of the host.
/// </summary>
public class Order : IOrder
{
    public Guid Id { get; init; }
    public int Number { get; init; }
    public OrderStatus Status { get; set; } = OrderStatus.New;
    public List<OrderProductItem> ProductItems { get; } = new();
    public IReadOnlyList<IOrderProductItem> Items => ProductItems;
}

public record OrderProductItem(IProduct Product, decimal Amount) : IOrderProductItem;

public record Product(string Number) : IProduct;
