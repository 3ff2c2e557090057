// The start of the SkaffaCity test scene: does the host's part that Unity does, frames with PlayerLoop.Tick(),
// and turns typed lines into input in the test screen and calls on the GameServerManager (see README.md).
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// The first argument, if given, replaces the default backend address; TestScene.Build derives
// NetworkManager's host and port from it and uses it whole as GameServerManager's master server
// URL.
var screen = TestScene.Build(args.Length > 0 ? args[0] : "http://localhost:8000");
// Build has already added the GameServerManager to PlayerLoop's object list, so this finds it
// before any frame has run.
var gameServerManager = Object.FindObjectOfType<GameServerManager>();

// The events are static, so these handlers stay attached for the whole run and print each server
// list, join, leave and error that is reported.
GameServerManager.OnServersUpdated += servers =>
{
    foreach (var server in servers)
        Console.WriteLine($"Server {server.id} ({server.name}) {server.address}:{server.port} {server.playerCount}/{server.maxPlayers} {server.status}");
};
GameServerManager.OnServerJoined += server => Console.WriteLine($"Server gejoind: {server.id} {server.address}:{server.port}");
GameServerManager.OnServerLeft += () => Console.WriteLine("Server verlaten");
GameServerManager.OnError += error => Console.WriteLine($"Fout: {error}");

// typed lines are read on another thread and carried out on the main thread between two frames
var lines = new ConcurrentQueue<string>();
// A background thread keeps a blocking ReadLine from holding up frames, and it does not keep the
// process alive once the main loop returns.
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        // "wait N" pauses the reading, not the frames: for "wait 1.5" the next typed line reaches
        // the queue 1.5 seconds later while frames keep running. The number is parsed with the
        // invariant culture, so it takes a dot. A wait whose number does not parse is queued and
        // reported as an unknown command.
        if (line.StartsWith("wait ") && double.TryParse(line[5..], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
        else
            lines.Enqueue(line);
    }
    // End of input, where ReadLine gives null, ends the program just as a typed quit does.
    lines.Enqueue("quit");
}) { IsBackground = true }.Start();

while (true)
{
    // Every line queued since the last frame is handled before the next Tick, so that frame sees
    // the field and button changes made here.
    while (lines.TryDequeue(out var line))
    {
        // The first space splits command from argument: "join gs-2" gives "join" and "gs-2", and a
        // line without a space is all command with empty text.
        var space = line.IndexOf(' ');
        var command = space < 0 ? line : line[..space];
        var text = space < 0 ? "" : line[(space + 1)..];
        switch (command)
        {
            case "url": screen.serverUrlInput.text = text; break;
            case "user": screen.usernameInput.text = text; break;
            case "pass": screen.passwordInput.text = text; break;
            case "connect": Click(screen.connectButton, command); break;
            case "spawn": Click(screen.spawnPlayerButton, command); break;
            case "disconnect": Click(screen.disconnectButton, command); break;
            case "refresh": gameServerManager.RefreshServerList(); break;
            case "best": gameServerManager.JoinBestServer(); break;
            case "join": gameServerManager.JoinServer(text); break;
            case "leave": gameServerManager.LeaveServer(); break;
            case "show": Show(); break;
            // Returning from the top-level program ends the process.
            case "quit": return;
            case "": break;
            default: Console.WriteLine($"Onbekend commando: {command}"); break;
        }
    }
    PlayerLoop.Tick();
    // About 60 frames a second; coroutines waiting on time or on HTTP are only checked at each
    // Tick.
    Thread.Sleep(16);
}

void Click(Button button, string name)
{
    // A button that is not interactable does not run its listeners; it only reports that it is
    // inactive.
    if (button.interactable) button.onClick.Invoke();
    else Console.WriteLine($"Knop {name} is niet actief");
}

void Show()
{
    var server = gameServerManager.GetCurrentServer();
    Console.WriteLine($"Status: {screen.statusText.text}");
    Console.WriteLine(screen.playerCountText.text);
    Console.WriteLine($"Knoppen: connect {State(screen.connectButton)}, spawn {State(screen.spawnPlayerButton)}, disconnect {State(screen.disconnectButton)}");
    Console.WriteLine($"Game server: {(server == null ? "geen" : $"{server.id} {server.address}:{server.port}")}, verbonden: {gameServerManager.IsConnectedToGameServer()}");
}

string State(Button button) => button.interactable ? "actief" : "niet actief";
