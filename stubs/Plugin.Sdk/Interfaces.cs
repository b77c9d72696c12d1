// Stand-in for the maker's Plugin.Sdk, which is not served: the events handler type.
using System;

namespace Plugin.Sdk.Interfaces;

/// <summary>
/// A handler of iikoFront's events, disposed with the plugin.
/// </summary>
public interface IEventsHandler : IDisposable
{
}
