// Stand-in for the game's servers (the CDN and the auth service), not a rebuild of them: one small
// web server on 127.0.0.1 that serves what the launcher asks for from the files it is given.
//   dotnet run --project stubs/CyveRio.Stubs -- [data folder] [port] [env file]
using CyveRio.Stubs;

var data = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "../../../../sample");
var port = args.Length > 1 ? int.Parse(args[1]) : 8470;
var server = await StubServer.StartAsync(Path.GetFullPath(data), port);
var lines = string.Join('\n', server.EnvironmentLines) + "\n";
Console.Write(lines);
if (args.Length > 2)
    File.WriteAllText(args[2], lines);
await server.App.WaitForShutdownAsync();
