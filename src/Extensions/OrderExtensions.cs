using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions;

/// <summary>
/// <see cref="IOrder"/> extensions.
/// </summary>
public static class OrderExtensions
{
    /// <summary>
    /// Article -> summed amount of the order's product items.
    /// </summary>
    public static Dictionary<string, int> GetPositionList(this IOrder order)
    {
        return order.Items
            .GroupBy(x => x.Product.Number)
            .ToDictionary(x => x.Key, x => (int)x.Sum(s => s.Amount));
    }
}
