// Stand-in for iikoFront's plugin API (Resto.Front.Api): orders, their items and products.
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.Data.Orders;

/// <summary>
/// An order of iikoFront.
/// </summary>
public interface IOrder
{
    Guid Id { get; }

    int Number { get; }

    OrderStatus Status { get; }

    IReadOnlyList<IOrderProductItem> Items { get; }
}

/// <summary>
/// A product line of an order.
/// </summary>
public interface IOrderProductItem
{
    IProduct Product { get; }

    decimal Amount { get; }
}

/// <summary>
/// A product; Number is its article.
/// </summary>
public interface IProduct
{
    string Number { get; }
}

/// <summary>
/// Order status.
/// </summary>
public enum OrderStatus
{
    New,
    Bill,
    Closed,
    Deleted
}
