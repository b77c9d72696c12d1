// Stand-in for iikoFront's plugin API (Resto.Front.Api), which is not served here: only the members
// that the plugin and the host stand-in (stubs/FrontHost) call.
using System;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Resto.Front.Api;

/// <summary>
/// Operations of iikoFront that a plugin may call.
/// </summary>
public interface IOperationService
{
}

/// <summary>
/// Events of iikoFront that a plugin may subscribe to.
/// </summary>
public interface INotificationService
{
    IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }

    IBarcodeScannedEvent OrderEditBarcodeScanned { get; }
}

/// <summary>
/// A barcode scanned on the order screen: each handler is asked in turn, and one that returns true takes it.
/// </summary>
public interface IBarcodeScannedEvent
{
    IDisposable Subscribe(Func<(string barcode, IOrder order, IOperationService os, IViewManager vm), bool> handler);
}

/// <summary>
/// A plugin that iikoFront creates at start and disposes at stop.
/// </summary>
public interface IFrontPlugin : IDisposable
{
}

/// <summary>
/// iikoFront's services, set by the host before it creates the plugin.
/// </summary>
public static class PluginContext
{
    public static IOperationService Operations { get; set; }

    public static INotificationService Notifications { get; set; }
}
