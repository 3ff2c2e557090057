/*
 * Runs a test screen for networking: a tester logs in, starts network syncing and spawns a local
 * player. Start fills the input fields with defaults, wires the three buttons, then finds or
 * creates NetworkManager, SkaffaCityNetworkManager and NetworkSyncManager. Connecting pushes the
 * URL into NetworkManager, logs in through SkaffaCityNetworkManager and starts NetworkSyncManager
 * on success. Spawning places the prefab at a random spawn point and registers it with the server
 * under the device identifier. The isConnected flag and localPlayer together decide which buttons
 * UpdateUI enables.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Manager voor het testen van netwerk functionaliteit
/// </summary>
public class MultiplayerTestManager : MonoBehaviour
{
    [Header("UI References")]
    public TMP_InputField serverUrlInput;
    public TMP_InputField usernameInput;
    public TMP_InputField passwordInput;
    public Button connectButton;
    public Button disconnectButton;
    public Button spawnPlayerButton;
    public TextMeshProUGUI statusText;
    public TextMeshProUGUI playerCountText;
    
    [Header("Player Settings")]
    public GameObject playerPrefab;
    public Transform[] spawnPoints;
    
    [Header("Network Managers")]
    public NetworkManager networkManager;
    public SkaffaCityNetworkManager skaffaNetworkManager;
    public NetworkSyncManager networkSyncManager;
    
    // State
    private bool isConnected = false;
    /// <summary>
    /// Together with isConnected this is all the screen's state; a player can exist only while
    /// connected, and only one at a time.
    /// </summary>
    private GameObject localPlayer;
    
    private void Start()
    {
        // The UI is wired first but its handlers only run on later clicks, by which time
        // SetupNetworkManagers has filled in the manager references.
        InitializeUI();
        SetupNetworkManagers();
    }
    
    private void InitializeUI()
    {
        if (serverUrlInput != null)
        {
            serverUrlInput.text = "http://localhost:8000";
        }
        
        if (usernameInput != null)
        {
            // The int overload of Random.Range excludes its upper bound, so the suffix runs from
            // 1000 to 9998.
            usernameInput.text = "TestPlayer_" + Random.Range(1000, 9999);
        }
        
        if (passwordInput != null)
        {
            passwordInput.text = "testpassword";
        }
        
        if (connectButton != null)
        {
            connectButton.onClick.AddListener(ConnectToServer);
        }
        
        if (disconnectButton != null)
        {
            disconnectButton.onClick.AddListener(DisconnectFromServer);
        }
        
        if (spawnPlayerButton != null)
        {
            spawnPlayerButton.onClick.AddListener(SpawnLocalPlayer);
        }
        
        // Applied once at start, with isConnected false, so only the connect button is
        // interactable.
        UpdateUI();
    }
    
    /// <summary>
    /// Inspector references win, then an existing scene object, and only then a new GameObject, so
    /// no manager is created twice.
    /// </summary>
    private void SetupNetworkManagers()
    {
        // Zoek network managers als die nog niet zijn toegewezen
        if (networkManager == null)
        {
            networkManager = FindObjectOfType<NetworkManager>();
        }
        
        if (skaffaNetworkManager == null)
        {
            skaffaNetworkManager = FindObjectOfType<SkaffaCityNetworkManager>();
        }
        
        if (networkSyncManager == null)
        {
            networkSyncManager = FindObjectOfType<NetworkSyncManager>();
        }
        
        // Maak network managers aan als ze niet bestaan
        if (networkManager == null)
        {
            GameObject nmObj = new GameObject("NetworkManager");
            // AddComponent runs NetworkManager.Awake at once, so this new object also becomes the
            // singleton used by NetworkManager.Instance.
            networkManager = nmObj.AddComponent<NetworkManager>();
            // NetworkManager and SkaffaCityNetworkManager survive scene loads; the
            // NetworkSyncManager created below does not, because it is not marked this way.
            DontDestroyOnLoad(nmObj);
        }
        
        if (skaffaNetworkManager == null)
        {
            GameObject snmObj = new GameObject("SkaffaCityNetworkManager");
            skaffaNetworkManager = snmObj.AddComponent<SkaffaCityNetworkManager>();
            DontDestroyOnLoad(snmObj);
        }
        
        if (networkSyncManager == null)
        {
            GameObject nsmObj = new GameObject("NetworkSyncManager");
            networkSyncManager = nsmObj.AddComponent<NetworkSyncManager>();
        }
    }
    
    public void ConnectToServer()
    {
        // All three fields must be non-empty before any network call is made.
        if (string.IsNullOrEmpty(serverUrlInput.text) || 
            string.IsNullOrEmpty(usernameInput.text) || 
            string.IsNullOrEmpty(passwordInput.text))
        {
            UpdateStatus("Vul alle velden in!", Color.red);
            return;
        }
        
        UpdateStatus("Verbinding maken...", Color.yellow);
        
        // Update server URL
        if (networkManager != null)
        {
            // SetServerUrl keeps only the scheme, host and port of the text and restarts the
            // health check against them.
            networkManager.SetServerUrl(serverUrlInput.text);
        }
        
        // Login via SkaffaCity network manager
        if (skaffaNetworkManager != null)
        {
            // The login result arrives in a callback, so isConnected and the buttons change only
            // when it runs; the status shows the username as it reads at that moment.
            skaffaNetworkManager.Login(usernameInput.text, passwordInput.text, (success, message) =>
            {
                if (success)
                {
                    isConnected = true;
                    UpdateStatus("Verbonden als " + usernameInput.text, Color.green);
                    
                    // Start network sync
                    if (networkSyncManager != null)
                    {
                        networkSyncManager.StartSyncing();
                    }
                }
                else
                {
                    isConnected = false;
                    UpdateStatus("Verbinding mislukt: " + message, Color.red);
                }
                
                // UpdateUI runs on both outcomes so the buttons always match isConnected.
                UpdateUI();
            });
        }
    }
    
    /// <summary>
    /// Only local state is torn down here: syncing stops and the spawned player is removed, with no
    /// call to the server.
    /// </summary>
    public void DisconnectFromServer()
    {
        isConnected = false;
        
        // Stop network sync
        if (networkSyncManager != null)
        {
            networkSyncManager.StopSyncing();
        }
        
        // Remove local player
        if (localPlayer != null)
        {
            // DestroyImmediate removes the player at once rather than at the end of the frame.
            DestroyImmediate(localPlayer);
            localPlayer = null;
        }
        
        UpdateStatus("Verbinding verbroken", Color.gray);
        UpdateUI();
    }
    
    public void SpawnLocalPlayer()
    {
        // The checks run in order: not connected, already spawned, then no prefab, each leaving a
        // status message and spawning nothing.
        if (!isConnected)
        {
            UpdateStatus("Eerst verbinden met server!", Color.red);
            return;
        }
        
        if (localPlayer != null)
        {
            UpdateStatus("Speler al gespawned!", Color.yellow);
            return;
        }
        
        if (playerPrefab == null)
        {
            UpdateStatus("Geen player prefab ingesteld!", Color.red);
            return;
        }
        
        // Kies spawn positie
        Vector3 spawnPos = Vector3.zero;
        if (spawnPoints != null && spawnPoints.Length > 0)
        {
            // The int overload of Random.Range excludes its upper bound, so the index covers 0 to
            // Length-1; with no spawn points the player stands at the world origin.
            spawnPos = spawnPoints[Random.Range(0, spawnPoints.Length)].position;
        }
        
        // Spawn local player
        localPlayer = Instantiate(playerPrefab, spawnPos, Quaternion.identity);
        
        // Set player ID
        SkaffaTPSController tpsController = localPlayer.GetComponent<SkaffaTPSController>();
        if (tpsController != null)
        {
            // The device identifier also serves as the playerId sent in the registration below, so
            // the controller and the server record share one id.
            tpsController.PlayerId = SystemInfo.deviceUniqueIdentifier;
            tpsController.FactionId = "1";
        }
        
        // Register player with server
        if (skaffaNetworkManager != null)
        {
            string playerId = SystemInfo.deviceUniqueIdentifier;
            Vector3 position = localPlayer.transform.position;
            Vector3 rotation = localPlayer.transform.eulerAngles;
            
            // Registration runs asynchronously. The "Lokale speler gespawned" status below is
            // shown first and is replaced once this callback reports success or failure.
            skaffaNetworkManager.RegisterPlayer(playerId, position, rotation, 100f, 1, usernameInput.text, (success, response) =>
            {
                if (success)
                {
                    UpdateStatus("Speler geregistreerd: " + response, Color.green);
                }
                else
                {
                    UpdateStatus("Registratie mislukt: " + response, Color.red);
                }
            });
        }
        
        UpdateStatus("Lokale speler gespawned", Color.green);
    }
    
    private void UpdateUI()
    {
        if (connectButton != null)
        {
            connectButton.interactable = !isConnected;
        }
        
        if (disconnectButton != null)
        {
            disconnectButton.interactable = isConnected;
        }
        
        if (spawnPlayerButton != null)
        {
            // Spawning stays enabled only while connected and with no player yet, matching the
            // guards in SpawnLocalPlayer.
            spawnPlayerButton.interactable = isConnected && localPlayer == null;
        }
    }
    
    private void UpdateStatus(string message, Color color)
    {
        if (statusText != null)
        {
            statusText.text = message;
            statusText.color = color;
        }
        
        Debug.Log($"[MultiplayerTest] {message}");
    }
    
    private void Update()
    {
        // Update player count if available
        if (playerCountText != null && networkSyncManager != null)
        {
            // Polled every frame rather than driven by an event, so the label follows whatever
            // NetworkSyncManager reports.
            playerCountText.text = $"Spelers online: {networkSyncManager.GetPlayerCount()}";
        }
    }
}
