// Stand-in for the maker's Plugin.Sdk, which is not served: the mark of a handler created at start.
using System;

namespace Plugin.Sdk.Attributes;

/// <summary>
/// Marks an events handler that the plugin creates at its start.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class PrecreationAttribute : Attribute
{
}
