// A short console host: dotnet run --project example -- <product> <version> [--online] <featureId>[=<FeatureStyles names, comma-separated>] ...
using System;
using System.Collections.Generic;
using System.Linq;
using GateManagerManaged;

// Builds a gate manager config from the command line, gets a gate manager from the factory, and
// prints whether each listed feature is enabled. It then waits for Enter before releasing the
// instance. The PrintingCallback is registered before the queries, so it echoes changes, restart
// requests and window notifications until then.
var featureGates = new List<FeatureGate>();
// The first two arguments are product and version, and --online may sit anywhere among the rest.
foreach (var argument in args.Skip(2).Where(argument => argument != "--online"))
{
    var parts = argument.Split('=', 2);
    // Enum.Parse combines comma-separated names, so "a=DefaultEnabled,BetaFeature" gives 1 | 4 =
    // 5, and a bare ID gets None.
    featureGates.Add(new FeatureGate(parts[0], parts.Length > 1 ? Enum.Parse<FeatureStyles>(parts[1]) : FeatureStyles.None));
}

var config = new GateManagerConfig(args[0], Version.Parse(args[1]), args.Contains("--online"), featureGates);
var gateManager = GateManagerFactory.Instance.CreateInstance(config);
if (gateManager == null)
{
    Console.WriteLine("The gate manager was not created.");
    return 1;
}

gateManager.RegisterCallback(new PrintingCallback());
foreach (var featureGate in featureGates)
{
    Console.WriteLine($"{featureGate.FeatureId} = {gateManager.IsFeatureEnabledExternal(featureGate.FeatureId)}");
}

Console.WriteLine("Press Enter to quit.");
Console.ReadLine();
GateManagerFactory.Instance.ReleaseInstance(gateManager);
return 0;

/// <summary>
/// PrintingCallback prints each notification of the gate manager.
/// </summary>
class PrintingCallback : IGateManagerCallback
{
    public void OnFeatureStateChanged(string featureId, bool isEnabled) => Console.WriteLine($"Changed: {featureId} = {isEnabled}");

    public void Restart() => Console.WriteLine("Restart requested");

    public void OnUIStateChanged(UIType uiType, IntPtr hWnd, bool visible) => Console.WriteLine($"UI {uiType} visible = {visible}");
}
