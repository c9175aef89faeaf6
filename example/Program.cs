// Does the host's part and no more: loads the plug-in with an agent over a SEEPROM image and calls
// its collection method, as the host does.
using System.Reflection;
using Google.Protobuf;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins.CommonPlatformServices;
using Torritix.TechHub.Sdk.Common.Identifiers;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: Example <seeprom image> [instance id]");
    return 2;
}

// The image bytes become the SEEPROM reserved block, read in 32-byte pages; the agent hands these
// services to the plug-in when it asks by type.
var agent = new Agent(new PlatformServices(File.ReadAllBytes(args[0]), 32));
// Single throws unless exactly one type in the assembly carries DtpPlugin.
var pluginType = Assembly.Load("EpsaLogCollectorPlugin").GetTypes()
    .Single(t => t.GetCustomAttribute<DtpPluginAttribute>() != null);
var plugin = Activator.CreateInstance(pluginType, agent);
var collect = pluginType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
    .Single(m => m.GetCustomAttribute<CollectionMethodAttribute>() != null);
// A second argument names one instance; without it every instance is collected.
var itemId = args.Length > 1 ? new ItemId(args[1]) : ItemId.All;

try
{
    // DoNotWrapExceptions lets the plug-in's own ArgumentOutOfRangeException reach the catch below
    // instead of a TargetInvocationException.
    var items = (List<CollectionDatatypeItem<EpsaLog>>)collect.Invoke(plugin, BindingFlags.DoNotWrapExceptions, null, [itemId, CancellationToken.None], null);
    // Fields holding default values, such as false or zero, are printed too.
    var formatter = new JsonFormatter(JsonFormatter.Settings.Default.WithFormatDefaultValues(true));
    Console.WriteLine($"{items.Count} item(s)");
    foreach (var item in items)
    {
        Console.WriteLine($"{item.ItemId} collected {item.CollectionTime:O}: {formatter.Format(item.Data)}");
    }
    return 0;
}
catch (ArgumentOutOfRangeException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
