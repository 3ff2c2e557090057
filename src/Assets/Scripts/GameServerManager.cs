/*
 * Talks to a master server over HTTP with a bearer token taken from NetworkManager. It fetches the
 * list of game servers, asks the master server to assign one to join, and passes the returned
 * address and port to UDPGameClient. Each operation runs as a coroutine started from a public
 * method, and its results reach listeners only through the static events OnServersUpdated,
 * OnServerJoined, OnServerLeft and OnError. The token is read at Start and read again whenever
 * NetworkManager raises OnAuthenticationSuccess; with autoConnectOnLogin set, that event also
 * starts a list refresh followed by an automatic join. The coroutines share availableServers and
 * currentServer, and the classes after the manager are the Json.NET shapes of the master server's
 * responses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;

/// <summary>
/// Manages game server discovery, connection, and lifecycle
/// </summary>
public class GameServerManager : MonoBehaviour
{
    [Header("Master Server Settings")]
    [SerializeField] private string masterServerUrl = "https://gameserver.example:25566";
    [SerializeField] private string apiPrefix = "/api/v1";
    /// <summary>
    /// When true, a successful login triggers RefreshServerListAndConnect without any call from
    /// game code.
    /// </summary>
    [SerializeField] private bool autoConnectOnLogin = true;
    
    [Header("Game Server Connection")]
    [SerializeField] private UDPGameClient udpGameClient;
    /// <summary>
    /// Set by a successful join and cleared when LeaveServerCoroutine finishes;
    /// IsConnectedToGameServer treats null as not connected.
    /// </summary>
    private GameServerInfo currentServer;
    /// <summary>
    /// Rebuilt on each successful refresh and left untouched when a refresh fails; the same
    /// instance is handed to OnServersUpdated handlers, while GetAvailableServers hands out copies.
    /// </summary>
    private List<GameServerInfo> availableServers = new List<GameServerInfo>();
    /// <summary>
    /// Each coroutine checks this first and stops when it is empty, so nothing is sent before a
    /// token is known.
    /// </summary>
    private string authToken;
    
    [Header("Debug")]
    [SerializeField] private bool debugMode = true;
    
    // Events
    public static event Action<List<GameServerInfo>> OnServersUpdated;
    public static event Action<GameServerInfo> OnServerJoined;
    public static event Action OnServerLeft;
    public static event Action<string> OnError;
    
    private void Start()
    {
        // Get auth token from NetworkManager
        if (NetworkManager.Instance != null)
        {
            // Reading the token here covers a login that finished before this component started,
            // since OnAuthenticationSuccess would not be raised again for it.
            authToken = NetworkManager.Instance.GetAuthToken();
        }
        
        // Find UDP game client if not assigned
        if (udpGameClient == null)
        {
            // The lookup can still leave the field null; a join then reports "UDP Game Client niet
            // gevonden" through OnError.
            udpGameClient = FindObjectOfType<UDPGameClient>();
        }
        
        // Subscribe to authentication success
        NetworkManager.OnAuthenticationSuccess += OnAuthenticationSuccess;
        
        LogMessage("Game Server Manager geïnitialiseerd");
    }
    
    private void OnAuthenticationSuccess()
    {
        // NetworkManager stores the new token before raising the event, so the value read here is
        // the one from the latest login.
        authToken = NetworkManager.Instance.GetAuthToken();
        
        if (autoConnectOnLogin)
        {
            StartCoroutine(RefreshServerListAndConnect());
        }
    }
    
    /// <summary>
    /// Fetch list of available game servers
    /// </summary>
    public void RefreshServerList()
    {
        StartCoroutine(RefreshServerListCoroutine());
    }
    
    /// <summary>
    /// On an HTTP success with status "success", the list is cleared and refilled; a failed
    /// request, a non-success status or an exception raises OnError and leaves the previous list in
    /// place.
    /// </summary>
    private IEnumerator RefreshServerListCoroutine()
    {
        if (string.IsNullOrEmpty(authToken))
        {
            OnError?.Invoke("Geen authenticatie token beschikbaar");
            yield break;
        }
        
        LogMessage("Server lijst ophalen...");
        
        string url = masterServerUrl + apiPrefix + "/gameservers";
        
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.SetRequestHeader("Authorization", "Bearer " + authToken);
            // UnityWebRequest.timeout is in whole seconds; a request with no reply after 10
            // seconds ends as a failed result.
            request.timeout = 10;
            
            yield return request.SendWebRequest();
            
            if (request.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    GameServerListResponse response = JsonConvert.DeserializeObject<GameServerListResponse>(request.downloadHandler.text);
                    
                    if (response != null && response.status == "success")
                    {
                        // The list is cleared first so that servers the master server no longer
                        // reports disappear rather than piling up.
                        availableServers.Clear();
                        
                        // This loop sits inside the try, so a response without data or servers
                        // ends up in the catch below and is reported as a "JSON parse error".
                        foreach (var serverData in response.data.servers)
                        {
                            // Each entry is copied into a GameServerInfo so callers get the
                            // IsFull, IsAvailable and LoadPercentage helpers.
                            GameServerInfo server = new GameServerInfo
                            {
                                id = serverData.id,
                                name = serverData.name,
                                address = serverData.address,
                                port = serverData.port,
                                playerCount = serverData.playerCount,
                                maxPlayers = serverData.maxPlayers,
                                status = serverData.status
                            };
                            
                            availableServers.Add(server);
                        }
                        
                        OnServersUpdated?.Invoke(availableServers);
                        LogMessage($"✅ {availableServers.Count} game servers gevonden");
                    }
                    else
                    {
                        // The null-conditional covers a body that deserializes to null, in which
                        // case the message ends with an empty reason.
                        OnError?.Invoke("Server response error: " + response?.message);
                    }
                }
                catch (Exception e)
                {
                    OnError?.Invoke("JSON parse error: " + e.Message);
                    LogError("Server list parse error: " + e.Message);
                }
            }
            else
            {
                OnError?.Invoke("Failed to get server list: " + request.error);
                LogError("Server list request failed: " + request.error);
            }
        }
    }
    
    /// <summary>
    /// Join a specific game server
    /// </summary>
    public void JoinServer(string serverId)
    {
        StartCoroutine(JoinServerCoroutine(serverId));
    }
    
    /// <summary>
    /// Join the best available server automatically
    /// </summary>
    public void JoinBestServer()
    {
        StartCoroutine(JoinServerCoroutine(null));
    }
    
    /// <summary>
    /// A null or empty preferredServerId sends an empty JSON object ("{}"), which leaves the choice
    /// of server to the master server; otherwise the body is {"preferredServerId": id}.
    /// </summary>
    private IEnumerator JoinServerCoroutine(string preferredServerId)
    {
        if (string.IsNullOrEmpty(authToken))
        {
            OnError?.Invoke("Geen authenticatie token beschikbaar");
            yield break;
        }
        
        LogMessage("Game server joinen... (Preferred: " + (preferredServerId ?? "auto") + ")");
        
        string url = masterServerUrl + apiPrefix + "/gameservers/join";
        
        var joinData = new Dictionary<string, object>();
        if (!string.IsNullOrEmpty(preferredServerId))
        {
            joinData["preferredServerId"] = preferredServerId;
        }
        
        string jsonData = JsonConvert.SerializeObject(joinData);
        
        using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
        {
            byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonData);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + authToken);
            request.timeout = 10;
            
            yield return request.SendWebRequest();
            
            if (request.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    JoinServerResponse response = JsonConvert.DeserializeObject<JoinServerResponse>(request.downloadHandler.text);
                    
                    // The join response carries only id, address and port, so the name is made
                    // from the id and playerCount, maxPlayers and status stay at their defaults.
                    if (response != null && response.status == "success")
                    {
                        // Create server info
                        currentServer = new GameServerInfo
                        {
                            id = response.data.serverId,
                            address = response.data.serverAddress,
                            port = response.data.serverPort,
                            name = "Game Server " + response.data.serverId
                        };
                        
                        LogMessage($"✅ Server toegewezen: {currentServer.address}:{currentServer.port}");
                        
                        // Connect to game server via UDP
                        if (udpGameClient != null)
                        {
                            // OnServerJoined is raised as soon as ConnectToServer returns; whether
                            // the UDP link is actually up is asked separately through
                            // IsConnectedToGameServer.
                            udpGameClient.ConnectToServer(currentServer.address, currentServer.port);
                            OnServerJoined?.Invoke(currentServer);
                        }
                        else
                        {
                            // In this branch currentServer has already been set even though no UDP
                            // connection was attempted.
                            OnError?.Invoke("UDP Game Client niet gevonden");
                        }
                    }
                    else
                    {
                        OnError?.Invoke("Join server error: " + response?.message);
                    }
                }
                catch (Exception e)
                {
                    OnError?.Invoke("JSON parse error: " + e.Message);
                    LogError("Join server parse error: " + e.Message);
                }
            }
            else
            {
                OnError?.Invoke("Failed to join server: " + request.error);
                LogError("Join server request failed: " + request.error);
            }
        }
    }
    
    /// <summary>
    /// Leave current server
    /// </summary>
    public void LeaveServer()
    {
        StartCoroutine(LeaveServerCoroutine());
    }
    
    private IEnumerator LeaveServerCoroutine()
    {
        // Without a token, nothing happens at all: the UDP client stays connected, currentServer
        // is kept and OnServerLeft is not raised.
        if (string.IsNullOrEmpty(authToken))
        {
            yield break;
        }
        
        LogMessage("Game server verlaten...");
        
        // Disconnect from UDP client first
        if (udpGameClient != null)
        {
            // The UDP link is closed before the HTTP call, so it is dropped even if the master
            // server request fails or times out.
            udpGameClient.Disconnect();
        }
        
        string url = masterServerUrl + apiPrefix + "/gameservers/leave";
        
        using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
        {
            // The leave request has an empty body; the token in the header tells the master server
            // who is leaving.
            request.uploadHandler = new UploadHandlerRaw(new byte[0]);
            request.downloadHandler = new DownloadHandlerBuffer();
            
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + authToken);
            // The timeout is shorter than the other calls, because the local state is cleared
            // below whatever the master server answers.
            request.timeout = 5;
            
            yield return request.SendWebRequest();
            
            if (request.result == UnityWebRequest.Result.Success)
            {
                LogMessage("✅ Server succesvol verlaten");
            }
            else
            {
                LogError("Leave server request failed: " + request.error);
            }
        }
        
        // Reached after both success and failure of the request, so leaving always ends with a
        // null currentServer and an OnServerLeft event.
        currentServer = null;
        OnServerLeft?.Invoke();
    }
    
    /// <summary>
    /// Yielding the nested IEnumerator makes Unity run the whole refresh before the wait and the
    /// check. If that refresh failed, availableServers may still hold entries from an earlier
    /// refresh, and the join goes ahead.
    /// </summary>
    private IEnumerator RefreshServerListAndConnect()
    {
        yield return RefreshServerListCoroutine();
        yield return new WaitForSeconds(1f); // Small delay
        
        if (availableServers.Count > 0)
        {
            // The local list only decides whether to try; JoinBestServer sends no preference and
            // lets the master server pick.
            JoinBestServer();
        }
        else
        {
            OnError?.Invoke("Geen beschikbare game servers gevonden");
        }
    }
    
    /// <summary>
    /// Get current available servers
    /// </summary>
    public List<GameServerInfo> GetAvailableServers()
    {
        // Returns a new list so callers cannot add or remove entries in the manager's list, though
        // the GameServerInfo objects inside are the same instances.
        return new List<GameServerInfo>(availableServers);
    }
    
    /// <summary>
    /// Get current server info
    /// </summary>
    public GameServerInfo GetCurrentServer()
    {
        return currentServer;
    }
    
    /// <summary>
    /// Check if connected to game server
    /// </summary>
    public bool IsConnectedToGameServer()
    {
        // All three must hold: a server assigned by the master server, a UDP client reference, and
        // that client reporting itself connected.
        return currentServer != null && udpGameClient != null && udpGameClient.IsConnected();
    }
    
    private void LogMessage(string message)
    {
        if (debugMode)
        {
            Debug.Log($"[GameServerManager] {message}");
        }
    }
    
    private void LogError(string error)
    {
        Debug.LogError($"[GameServerManager] {error}");
    }
    
    private void OnDestroy()
    {
        // Removes the handler from the static event, matching the subscription made in Start.
        NetworkManager.OnAuthenticationSuccess -= OnAuthenticationSuccess;
        
        if (IsConnectedToGameServer())
        {
            LeaveServer();
        }
    }
}

// Data structures for game server management
[System.Serializable]
public class GameServerInfo
{
    public string id;
    public string name;
    public string address;
    public int port;
    public int playerCount;
    public int maxPlayers;
    public string status;
    
    /// <summary>
    /// With maxPlayers at 0 this is true, since 0 &gt;= 0.
    /// </summary>
    public bool IsFull => playerCount >= maxPlayers;
    /// <summary>
    /// Only the exact status string "running" counts; any other value, or a full server, is
    /// unavailable.
    /// </summary>
    public bool IsAvailable => status == "running" && !IsFull;
    /// <summary>
    /// Returns a ratio rather than a percentage, for example 30 players of 40 gives 0.75; when
    /// maxPlayers is 0, the guard returns 0 instead of dividing by zero.
    /// </summary>
    public float LoadPercentage => maxPlayers > 0 ? (float)playerCount / maxPlayers : 0f;
}

/// <summary>
/// Json.NET fills these public fields from the matching keys of the master server's JSON replies,
/// so renaming a field changes which key it reads.
/// </summary>
[System.Serializable]
public class GameServerListResponse
{
    public string status;
    public string message;
    public GameServerListData data;
}

[System.Serializable]
public class GameServerListData
{
    /// <summary>
    /// Iterated directly by RefreshServerListCoroutine, which copies each entry into a
    /// GameServerInfo.
    /// </summary>
    public GameServerResponseInfo[] servers;
    public int totalServers;
    public int availableSlots;
}

[System.Serializable]
public class GameServerResponseInfo
{
    public string id;
    public string name;
    public string address;
    public int port;
    public int playerCount;
    public int maxPlayers;
    public string status;
}

[System.Serializable]
public class JoinServerResponse
{
    public string status;
    public string message;
    public JoinServerData data;
}

[System.Serializable]
public class JoinServerData
{
    /// <summary>
    /// GameServerManager reads serverId, serverAddress and serverPort from this object to build
    /// currentServer.
    /// </summary>
    public string serverId;
    public string serverAddress;
    public int serverPort;
    public int queuePosition;
    public int estimatedWaitTime;
}
