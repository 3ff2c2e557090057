// The test scene of SkaffaCity as a Unity scene holds it, built in code: the host's part that Unity's scene loading does.
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class TestScene
{
    /// <summary>Builds the scene against the backend at url; its objects start at the first PlayerLoop.Tick().</summary>
    public static MultiplayerTestManager Build(string url)
    {
        var backend = new Uri(url);
        var networkManager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        // Any path in url is dropped here, but it stays part of the master server URL set below.
        networkManager.serverAddress = backend.Scheme + "://" + backend.Host;
        networkManager.serverPort = backend.Port;

        var gameServerManager = new GameObject("GameServerManager").AddComponent<GameServerManager>();
        // masterServerUrl is private, so it is set by reflection; if no such private instance
        // field exists, GetField gives null and SetValue throws.
        typeof(GameServerManager).GetField("masterServerUrl", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(gameServerManager, url);
        new GameObject("UDPGameClient").AddComponent<UDPGameClient>();

        // Each AddComponent runs Awake at once, before these fields are filled; Start only runs at
        // the first Tick, when they are all set.
        var screen = new GameObject("MultiplayerTestManager").AddComponent<MultiplayerTestManager>();
        screen.serverUrlInput = Create<TMP_InputField>("ServerUrlInput");
        screen.usernameInput = Create<TMP_InputField>("UsernameInput");
        screen.passwordInput = Create<TMP_InputField>("PasswordInput");
        screen.connectButton = Create<Button>("ConnectButton");
        screen.disconnectButton = Create<Button>("DisconnectButton");
        screen.spawnPlayerButton = Create<Button>("SpawnPlayerButton");
        screen.statusText = Create<TextMeshProUGUI>("StatusText");
        screen.playerCountText = Create<TextMeshProUGUI>("PlayerCountText");
        // The prefab is a live GameObject in PlayerLoop's object list, not an asset, so object
        // searches can also find its SkaffaTPSController.
        screen.playerPrefab = new GameObject("Player");
        screen.playerPrefab.AddComponent<SkaffaTPSController>();
        screen.spawnPoints = new[] { SpawnPoint(new Vector3(0f, 0f, 0f)), SpawnPoint(new Vector3(10f, 0f, 5f)) };
        return screen;
    }

    private static T Create<T>(string name) where T : Component, new() => new GameObject(name).AddComponent<T>();

    private static Transform SpawnPoint(Vector3 position)
    {
        var spawnPoint = new GameObject("SpawnPoint").transform;
        spawnPoint.position = position;
        return spawnPoint;
    }
}
