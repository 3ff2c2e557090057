using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GameServer;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// the engine is one static world
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The jobs of the scripts, in the test scene that the example builds, against the backend stand-in on a free port.</summary>
public sealed class MultiplayerTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port; the address actually bound is read from Urls after
    /// StartAsync.
    /// </summary>
    private readonly WebApplication backend = Backend.Build("http://127.0.0.1:0");
    private readonly string url;
    private readonly List<string> events = new List<string>();

    public MultiplayerTests()
    {
        backend.StartAsync().GetAwaiter().GetResult();
        url = backend.Urls.First();
        // The events are static, so these handlers must be removed in Dispose, or later tests
        // would also record into this instance's list.
        GameServerManager.OnServersUpdated += ServersUpdated;
        GameServerManager.OnServerJoined += ServerJoined;
        GameServerManager.OnServerLeft += ServerLeft;
        GameServerManager.OnError += Error;
    }

    public void Dispose()
    {
        GameServerManager.OnServersUpdated -= ServersUpdated;
        GameServerManager.OnServerJoined -= ServerJoined;
        GameServerManager.OnServerLeft -= ServerLeft;
        GameServerManager.OnError -= Error;
        // Clear destroys every object, sending OnDestroy, and drops all coroutines, so the next
        // test starts from an empty scene.
        PlayerLoop.Clear();
        backend.StopAsync().GetAwaiter().GetResult();
    }

    private void ServersUpdated(List<GameServerInfo> servers) => events.Add("servers " + string.Join(",", servers.Select(s => s.id)));
    private void ServerJoined(GameServerInfo server) => events.Add("joined " + server.id);
    private void ServerLeft() => events.Add("left");
    private void Error(string error) => events.Add("error " + error);

    [Fact]
    public async Task StartUpHealthCheckLetsRequestsThrough()
    {
        StartScene();
        Assert.True(Request(done => NetworkManager.Instance.Post("/auth/login", new { username = "anna", password = "geheim" }, done)).success);

        PlayerLoop.Clear();
        await backend.StopAsync();
        TestScene.Build(url);
        // Waiting for a reconnect attempt makes sure the failed start-up health check against the
        // stopped backend has been handled before the request is made.
        TickUntil(() => (int)Field(NetworkManager.Instance, "currentReconnectAttempts") > 0);
        Assert.Equal((false, "Geen verbinding met server"), Request(done => NetworkManager.Instance.Get("/players", null, done)));
    }

    [Fact]
    public void LoginKeepsTokenForLaterRequests()
    {
        var screen = StartScene();
        var authenticated = 0;
        Action onAuthenticated = () => authenticated++;
        NetworkManager.OnAuthenticationSuccess += onAuthenticated;
        try
        {
            Assert.True(Login(screen, "geheim").success);
            Assert.Equal(1, authenticated);
            Assert.False(string.IsNullOrEmpty(NetworkManager.Instance.GetAuthToken()));
            Assert.True(Request(done => NetworkManager.Instance.Get("/players", null, done)).success);

            // A second login as anna with another password breaks the backend's first-password
            // rule and comes back as the HTTP stub's status-line error.
            Assert.Equal((false, "HTTP/1.1 401 Unauthorized"), Login(screen, "fout"));
        }
        finally
        {
            NetworkManager.OnAuthenticationSuccess -= onAuthenticated;
        }
    }

    [Fact]
    public void SetServerUrlSplitsSchemeHostAndPort()
    {
        // Only a NetworkManager is created, with no scene and no frames, so SetServerUrl is
        // checked on its own.
        var networkManager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        networkManager.SetServerUrl("http://127.0.0.1:8123");
        Assert.Equal(("http://127.0.0.1", 8123), (networkManager.serverAddress, networkManager.serverPort));

        networkManager.SetServerUrl("geen url");
        Assert.Equal(("http://127.0.0.1", 8123), (networkManager.serverAddress, networkManager.serverPort));
    }

    [Fact]
    public void RefreshServerListBringsTheBackendsServers()
    {
        var screen = StartScene();
        var gameServerManager = Object.FindObjectOfType<GameServerManager>();
        gameServerManager.RefreshServerList();
        // Before login the refresh reports its error synchronously; no frame has run when the list
        // is checked.
        Assert.Equal(new[] { "error Geen authenticatie token beschikbaar" }, events);

        // With autoConnectOnLogin off, login does not start its own refresh and join, so only the
        // refresh below adds an event.
        Field(gameServerManager, "autoConnectOnLogin", false);
        Login(screen, "geheim");
        gameServerManager.RefreshServerList();
        // events[0] is the earlier missing-token error, so the refresh's result is the second
        // entry.
        TickUntil(() => events.Count == 2);
        Assert.Equal("servers gs-1,gs-2", events[1]);
        Assert.Equal(new[] { "gs-1", "gs-2" }, gameServerManager.GetAvailableServers().Select(s => s.id));
    }

    [Fact]
    public void JoinServerConnectsUdpAndLeaveServerEndsIt()
    {
        var screen = StartScene();
        var gameServerManager = Object.FindObjectOfType<GameServerManager>();
        var udpGameClient = Object.FindObjectOfType<UDPGameClient>();
        Field(gameServerManager, "autoConnectOnLogin", false);
        Login(screen, "geheim");

        gameServerManager.JoinServer("gs-2");
        TickUntil(() => events.Count == 1);
        Assert.Equal(("joined gs-2", 7778), (events[0], gameServerManager.GetCurrentServer().port));
        Assert.True(udpGameClient.IsConnected() && gameServerManager.IsConnectedToGameServer());

        gameServerManager.LeaveServer();
        TickUntil(() => events.Count == 2);
        Assert.Equal("left", events[1]);
        Assert.False(udpGameClient.IsConnected() || gameServerManager.IsConnectedToGameServer());

        // An unknown id gets a 404 from the backend, reported through OnError with the HTTP stub's
        // status line.
        gameServerManager.JoinServer("gs-9");
        TickUntil(() => events.Count == 3);
        Assert.Equal("error Failed to join server: HTTP/1.1 404 Not Found", events[2]);
        Assert.False(gameServerManager.IsConnectedToGameServer());
    }

    [Fact]
    public void LoginJoinsTheBestServerByItself()
    {
        var screen = StartScene();
        var gameServerManager = Object.FindObjectOfType<GameServerManager>();
        Login(screen, "geheim");
        TickUntil(gameServerManager.IsConnectedToGameServer);
        // With auto-connect on, login refreshes the list and then joins the least loaded server;
        // both servers are empty, so MinBy keeps the first, gs-1.
        Assert.Equal(new[] { "servers gs-1,gs-2", "joined gs-1" }, events);
    }

    [Fact]
    public void TestScreenConnectsSpawnsAndDisconnects()
    {
        var screen = StartScene();
        screen.serverUrlInput.text = url;
        screen.usernameInput.text = "";
        screen.connectButton.onClick.Invoke();
        Assert.Equal("Vul alle velden in!", screen.statusText.text);

        screen.usernameInput.text = "anna";
        screen.connectButton.onClick.Invoke();
        TickUntil(() => screen.statusText.text != "Verbinding maken...");
        Assert.Equal("Verbonden als anna", screen.statusText.text);
        Assert.True(screen.spawnPlayerButton.interactable);

        screen.spawnPlayerButton.onClick.Invoke();
        var player = (GameObject)Field(screen, "localPlayer");
        // The spawned player takes the device identifier as its id.
        Assert.Equal(SystemInfo.deviceUniqueIdentifier, player.GetComponent<SkaffaTPSController>().PlayerId);
        TickUntil(() => screen.playerCountText.text == "Spelers online: 1");
        Assert.StartsWith("Speler geregistreerd: ", screen.statusText.text);

        screen.disconnectButton.onClick.Invoke();
        // == here follows the engine's null rule, so the destroyed player compares equal to null.
        Assert.True(player == null);
        Assert.Equal("Verbinding verbroken", screen.statusText.text);
        TickUntil(() => screen.playerCountText.text == "Spelers online: 0");
    }

    /// <summary>Builds the example's scene and runs frames until NetworkManager's start-up health check has connected.</summary>
    private MultiplayerTestManager StartScene()
    {
        var screen = TestScene.Build(url);
        TickUntil(() => (bool)Field(NetworkManager.Instance, "isConnected"));
        return screen;
    }

    private static (bool success, string answer) Login(MultiplayerTestManager screen, string password) =>
        Request(done => screen.skaffaNetworkManager.Login("anna", password, done));

    private static (bool success, string answer) Request(Action<Action<bool, string>> send)
    {
        (bool, string)? result = null;
        // The callback only stores the outcome; frames are ticked until it has run.
        send((success, answer) => result = (success, answer));
        TickUntil(() => result != null);
        return result.Value;
    }

    private static void TickUntil(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            // Fails the test after 30 seconds instead of hanging when a condition never holds.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "condition not met in 30 seconds");
            PlayerLoop.Tick();
            // The short sleep lets HTTP work on other threads progress between frames.
            Thread.Sleep(5);
        }
    }

    private static object Field(object target, string name, object value = null)
    {
        var field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        // A null value means read only, so this helper cannot set a field to null.
        if (value != null) field.SetValue(target, value);
        return field.GetValue(target);
    }
}
