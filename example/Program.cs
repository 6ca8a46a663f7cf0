// Does the host's part: hands the plug-in a simulated driver bus, a node and the device's
// properties, then writes the LumiStep settings, reads them back, saves and loads them.
// dotnet run --project example -- <dynadim|schedule|controller> <period> <level> <on|off> [device-image]
using System;
using System.Linq;
using FeatureGenerics.Interfaces;
using FeatureLumiStep;
using NetworkLayout;
using Utility;

// The index of the first argument in this array picks the script id at the same index on the next
// line, so the two arrays must stay in the same order.
var devices = new[] { "dynadim", "schedule", "controller" };
var scriptIds = new[] { LiteralResolver.eq(36908), LiteralResolver.eq(36923), LiteralResolver.eq(36938) };
// With fewer than four arguments the search is for null, which gives -1 and prints the usage.
var device = Array.IndexOf(devices, args.Length >= 4 ? args[0] : null);
if (device < 0)
{
    Console.WriteLine("usage: <dynadim|schedule|controller> <period> <level> <on|off> [device-image]");
    // Exit code 2 marks bad usage; a completed run returns 0.
    return 2;
}

var bus = new SimulatedDriverBus();
var node = new NetworkNode();
// Without a device image every bank starts as zeroed bytes.
if (args.Length > 4)
{
    bus.Load(node, args[4]);
}

IFeaturePlugin plugin = new FeatureLumiStep.FeatureLumiStep();
var model = (LumiStepViewModelData)plugin.GetViewModel(1);
plugin.InitializeViewModel(new SimulatedDriverProperties(true), model, node);
var handler = plugin.GetDataHandler(model);
// Setting Script subscribes the handler to the script's DataReceived; setting it again adds
// another subscription.
handler.Script = plugin.GetScript(scriptIds[device], bus);
handler.ReadNode = node;
handler.WriteNode = node;
handler.ErrorMessage += (message, exception) => Console.WriteLine("error: " + message);

// int.Parse throws on text that is not a number; nothing here catches it.
model.DimPeriod.Value = int.Parse(args[1]);
model.DimLevel.Value = int.Parse(args[2]);
model.FeatureEnabled = args[3] == "on";
// The write goes ahead even if the model is invalid; the handler reports unsupported values
// through ErrorMessage.
model.Validate();
Console.WriteLine($"write: enabled {model.FeatureEnabled}, period {model.DimPeriod.Value}, level {model.DimLevel.Value}, model valid {model.IsValid}");
handler.WriteEnabled();
handler.WriteConfiguration();

foreach (var entry in bus.CommandEntries)
{
    Console.WriteLine($"command entry {entry.Entry}, command {entry.Command}: {string.Join(" ", entry.Data)}");
}

foreach (var bank in bus.Banks(node))
{
    // Only the first 24 of each bank's 256 bytes are printed.
    Console.WriteLine($"bank {bank.Key}: {string.Join(" ", bank.Value.Take(24))}");
}

handler.ReadEnabled();
handler.ReadConfiguration();
// Values read land in the handler's TempModel, not in model.
var read = (LumiStepViewModelData)handler.TempModel;
Console.WriteLine($"read: enabled {read.FeatureEnabled}, period {read.DimPeriod.Value}, level {read.DimLevel.Value}, recoverable error {handler.RecoverableErrorDetectedDuringRead}");

var file = (IFileDataHandler)handler;
// Saves and loads in one step; null means the load was refused.
var loaded = (LumiStepViewModelData)file.SetFeatureData(file.GetFeatureData(true), true, true);
Console.WriteLine(loaded == null ? "load: nothing loaded" : $"load: period {loaded.DimPeriod.Value}, level {loaded.DimLevel.Value}, model valid {loaded.IsValid}");
return 0;
