// Runs the Jellyfin stand-in (see JellyfinHost): `dotnet run --project stubs/Jellyfin -- --urls http://127.0.0.1:8096`,
// with its state in the data folder given by `--data` or JELLYFIN_DATA (default ./.data).
using Stubs.Jellyfin;

var settings = new ConfigurationBuilder().AddEnvironmentVariables("JELLYFIN_").AddCommandLine(args).Build();
var app = JellyfinHost.Build(settings["data"] ?? ".data", settings["urls"] ?? "http://127.0.0.1:8096");
Console.WriteLine("Admin token: " + JellyfinHost.AdminToken(app));
app.Run();
