// Stand-in of the SkaffaCity game backend: login with tokens, the game servers and the players, all in memory.
// It answers the REST calls of NetworkManager and GameServerManager; the game servers themselves are not run.
using System.Text.Json.Nodes;

namespace GameServer;

public static class Backend
{
    public static void Main(string[] args) => Build(args.Length > 0 ? args[0] : "http://localhost:8000").Run();

    public static WebApplication Build(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();

        var state = new object();
        var passwords = new Dictionary<string, string>();
        var tokens = new Dictionary<string, string>();
        var players = new Dictionary<string, JsonObject>();
        Server[] servers = [new("gs-1", "SkaffaCity 1", "127.0.0.1", 7777), new("gs-2", "SkaffaCity 2", "127.0.0.1", 7778)];

        // every /api/v1 call but the login needs a token from the login
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            if (path.StartsWithSegments("/api/v1") && path != "/api/v1/auth/login")
            {
                string authorization = context.Request.Headers.Authorization;
                string user = null;
                lock (state)
                {
                    if (authorization?.StartsWith("Bearer ") != true || !tokens.TryGetValue(authorization[7..], out user))
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        return;
                    }
                }
                context.Items["user"] = user;
            }
            await next();
        });

        app.MapGet("/health", () => Results.Ok());

        var api = app.MapGroup("/api/v1");

        // the first login of a name records its password
        api.MapPost("/auth/login", (Credentials login) =>
        {
            if (string.IsNullOrEmpty(login.username) || string.IsNullOrEmpty(login.password))
                return Results.BadRequest(new { status = "error", message = "Username and password are required" });
            lock (state)
            {
                passwords.TryAdd(login.username, login.password);
                if (passwords[login.username] != login.password) return Results.Unauthorized();
                var token = Guid.NewGuid().ToString("N");
                tokens[token] = login.username;
                return Results.Ok(new { status = "success", token });
            }
        });

        api.MapGet("/gameservers", () =>
        {
            lock (state)
            {
                var list = servers.Select(s => new { s.id, s.name, s.address, s.port, playerCount = s.users.Count, maxPlayers = Server.MaxPlayers, status = "running" });
                var availableSlots = servers.Sum(s => Server.MaxPlayers - s.users.Count);
                return Results.Ok(new { status = "success", data = new { servers = list.ToList(), totalServers = servers.Length, availableSlots } });
            }
        });

        // the chosen server, else the least loaded one with a free slot; the user leaves the server it was on
        api.MapPost("/gameservers/join", (JoinRequest join, HttpContext context) =>
        {
            var user = (string)context.Items["user"];
            lock (state)
            {
                var wanted = join.preferredServerId;
                var server = string.IsNullOrEmpty(wanted)
                    ? servers.Where(s => s.HasRoomFor(user)).MinBy(s => s.users.Count(u => u != user))
                    : servers.FirstOrDefault(s => s.id == wanted);
                if (server == null && !string.IsNullOrEmpty(wanted))
                    return Results.NotFound(new { status = "error", message = $"Unknown game server {wanted}" });
                if (server == null || !server.HasRoomFor(user))
                    return Results.Ok(new { status = "error", message = server == null ? "No free game server" : $"Game server {server.id} is full" });
                foreach (var s in servers) s.users.Remove(user);
                server.users.Add(user);
                var data = new { serverId = server.id, serverAddress = server.address, serverPort = server.port, queuePosition = 0, estimatedWaitTime = 0 };
                return Results.Ok(new { status = "success", data });
            }
        });

        api.MapPost("/gameservers/leave", (HttpContext context) =>
        {
            lock (state)
            {
                foreach (var s in servers) s.users.Remove((string)context.Items["user"]);
            }
            return Results.Ok(new { status = "success" });
        });

        api.MapPost("/players/register", (JsonObject player) =>
        {
            lock (state)
            {
                players[(string)player["playerId"]] = player;
            }
            return Results.Ok(new { status = "success", data = player });
        });

        api.MapGet("/players", () =>
        {
            lock (state)
            {
                return Results.Ok(new { status = "success", data = new { players = players.Values.ToList(), totalPlayers = players.Count } });
            }
        });

        return app;
    }

    private record Credentials(string username, string password);

    private record JoinRequest(string preferredServerId);

    private sealed record Server(string id, string name, string address, int port)
    {
        public const int MaxPlayers = 2;
        public readonly HashSet<string> users = new();
        public bool HasRoomFor(string user) => users.Count(u => u != user) < MaxPlayers;
    }
}
