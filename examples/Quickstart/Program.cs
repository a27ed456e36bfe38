// Starts the library against the collector at the host given on the command line, records one of
// each kind of call, then delivers and quits. Usage: Quickstart http://127.0.0.1:8080
using Mode.Metrics.Windows;

if (args.Length == 0) { Console.Error.WriteLine("usage: Quickstart HOST"); return 1; }

var flagsArrived = new TaskCompletionSource();
ModeMetrics.Start("quickstart", "quickstart-key", new ModeOptions
{
    Host = args[0],
    StorageDirectory = Path.Combine(Environment.CurrentDirectory, "mode-data"),
    Logger = Console.Error.WriteLine,
});
ModeMetrics.OnFlags(_ => flagsArrived.TrySetResult());

ModeMetrics.Capture("signed_up", new { plan = "pro" });
ModeMetrics.Screen("Home");
ModeMetrics.Identify("user-42", new { email_opt_in = true });
await Task.WhenAny(flagsArrived.Task, Task.Delay(TimeSpan.FromSeconds(5)));
var beta = ModeMetrics.Flag("beta");
ModeMetrics.DeepLink("myapp://open/offer?utm_source=newsletter&utm_campaign=spring");
try { throw new InvalidOperationException("Quickstart failed on purpose"); }
catch (Exception error) { ModeMetrics.CaptureException(error, new { step = "demo" }); }

Console.WriteLine("distinct id: " + ModeMetrics.GetDistinctId());
Console.WriteLine("session id: " + ModeMetrics.GetSessionId());
Console.WriteLine("beta: " + (beta?.ToJsonString() ?? "(none)"));
await ModeMetrics.FlushAsync();
ModeMetrics.Quit();
return 0;
