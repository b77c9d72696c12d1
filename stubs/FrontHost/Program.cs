// Stand-in for iikoFront, the host program that loads the plugin: sets PluginContext, creates the
// plugin, then answers one line for each command read from standard input.
using System;
using FrontHost;
using Plugin.App;
using Resto.Front.Api;

var host = new Host();
PluginContext.Operations = host;
PluginContext.Notifications = host;
using var plugin = new CouponPlugin();
while (Console.ReadLine() is { } line)
    Console.WriteLine(host.Execute(line));
