// Stand-in for the Mode collector, which cannot be had here: a plain HTTP listener on 127.0.0.1
// that takes the contract's routes, prints one JSON line per request and answers as a collector
// would. Usage: Collector PORT [--config FILE] [--flags FILE]
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var port = int.Parse(args[0]);
string Option(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? File.ReadAllText(args[i + 1]) : fallback;
}
var config = Option("--config", "{}");
var flags = Option("--flags", "{\"flags\":{}}");

JsonNode contract;
using (var stream = typeof(Program).Assembly.GetManifestResourceStream("contract.json")!)
    contract = JsonNode.Parse(stream)!;
var routes = contract["routes"]!;
string events = routes["events"]!.GetValue<string>(), identity = routes["identity"]!.GetValue<string>(), flagsRoute = routes["flags"]!.GetValue<string>();

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.Error.WriteLine($"collector stand-in on http://127.0.0.1:{port}");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var path = request.Url!.AbsolutePath;
    string text;
    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) text = await reader.ReadToEndAsync();
    JsonNode? body;
    try { body = text.Length == 0 ? null : JsonNode.Parse(text); } catch { body = text; }
    Console.WriteLine(new JsonObject { ["method"] = request.HttpMethod, ["path"] = path, ["body"] = body }.ToJsonString());

    var (status, answer) = (request.HttpMethod, path) switch
    {
        ("POST", var p) when p == events || p == identity => (200, "{}"),
        ("POST", var p) when p == flagsRoute => (200, flags),
        ("GET", var p) when p.StartsWith("/array/") && p.EndsWith("/config") => (200, config),
        _ => (404, "{}"),
    };
    var bytes = Encoding.UTF8.GetBytes(answer);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}
