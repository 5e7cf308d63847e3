// Stand-in for the app's own server. Start: dotnet run --project stubs/Server -- [port=5080] [stateDir]
var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var stateDir = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "stubs-server", port.ToString());
var app = Stubs.Server.StubServer.Start(port, null, stateDir);
Console.WriteLine($"Stub server listening on {string.Join(", ", app.Urls)} (state: {stateDir})");
app.WaitForShutdown();
