/*
 * Serves as a singleton HTTP client for the game's REST API. Callers use Get, Post, Put or Delete,
 * which wrap their arguments in a NetworkRequest and append it to a queue. A single coroutine
 * drains that queue one request at a time, so requests run in the order made and never overlap.
 * Each request requires isConnected, which only TestConnection sets, at Start, after SetServerUrl
 * and on its own retries. When a request to a path containing "/login" or "/auth" succeeds and its
 * JSON has a "token", that token is stored as the bearer header for later requests and
 * OnAuthenticationSuccess is raised.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;

public class NetworkManager : MonoBehaviour
{
    [Header("Server Settings")]
    [Tooltip("Het hoofddomein of IP-adres van de server")]
    public string serverAddress = "https://localhost";
    
    [Tooltip("De poort waarop de server luistert")]
    public int serverPort = 8443;
    
    [Tooltip("API pad prefix, bijvoorbeeld '/api/v1'")]
    public string apiPrefix = "/api/v1";
    
    /// <summary>
    /// Private, so it starts empty each run and is filled only by a login response or SetAuthToken;
    /// while empty, no Authorization header is sent.
    /// </summary>
    [Tooltip("Authentication token voor beveiligde endpoints")]
    private string authToken = "";
    
    /// <summary>
    /// UnityWebRequest takes whole seconds, so this is rounded before use: 10.4 becomes 10 and 10.6
    /// becomes 11.
    /// </summary>
    [Tooltip("Timeout voor netwerkverzoeken in seconden")]
    public float requestTimeout = 10f;
    
    [Tooltip("Sta insecure HTTP verbindingen toe voor development (alleen localhost)")]
    public bool allowInsecureConnections = true;
    
    [Tooltip("Automatisch terugvallen naar HTTP als HTTPS faalt")]
    public bool fallbackToHTTP = true;
    
    [Header("Connection Settings")]
    [Tooltip("Automatisch opnieuw verbinden als de verbinding verbroken wordt")]
    public bool autoReconnect = true;
    
    /// <summary>
    /// A cap on consecutive failed health checks; with 5 and a 3-second delay, the first check plus
    /// up to five retries gives at most six tries and 15 seconds of waiting.
    /// </summary>
    [Tooltip("Aantal pogingen om opnieuw te verbinden voordat er opgegeven wordt")]
    public int reconnectAttempts = 5;
    
    [Tooltip("Wachttijd tussen pogingen om opnieuw te verbinden (in seconden)")]
    public float reconnectDelay = 3f;
    
    [Header("Debugging")]
    [Tooltip("Toon debug logs voor alle netwerkacties")]
    public bool debugMode = true;
    
    // Internal state
    private int currentReconnectAttempts = 0;
    /// <summary>
    /// Set only by TestConnection; ProcessRequest refuses every request while it is false.
    /// </summary>
    private bool isConnected = false;
    private Queue<NetworkRequest> requestQueue = new Queue<NetworkRequest>();
    /// <summary>
    /// Prevents EnqueueRequest from starting a second drain coroutine while one is still running.
    /// </summary>
    private bool isProcessingQueue = false;
    
    // Singleton pattern
    private static NetworkManager _instance;
    /// <summary>
    /// Looks up an existing NetworkManager on first use and creates one if none exists.
    /// AddComponent runs Awake immediately, so the created object is also kept across scene loads.
    /// </summary>
    public static NetworkManager Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<NetworkManager>();
                if (_instance == null)
                {
                    GameObject go = new GameObject("NetworkManager");
                    _instance = go.AddComponent<NetworkManager>();
                }
            }
            return _instance;
        }
    }
    
    // Event wanneer authenticatie wordt bereikt
    public static event Action OnAuthenticationSuccess;
    
    /// <summary>
    /// The first instance claims the singleton and persists; any later one destroys its whole
    /// GameObject, including other components on it, and skips the log below.
    /// </summary>
    private void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (_instance != this)
        {
            Destroy(gameObject);
            return;
        }
        
        LogMessage("NetworkManager geïnitialiseerd");
    }
    
    private void Start()
    {
        // Test verbinding start op
        StartCoroutine(TestConnection());
    }
    
    /// <summary>
    /// Test de verbinding met de server
    /// </summary>
    public IEnumerator TestConnection()
    {
        // The health check goes to the server root rather than under apiPrefix, and it sends no
        // token.
        string url = $"{serverAddress}:{serverPort}/health";
        LogMessage($"Verbinding testen met {url}");
        
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.timeout = Mathf.RoundToInt(requestTimeout);
            
            yield return request.SendWebRequest();
            
            if (request.result == UnityWebRequest.Result.Success)
            {
                LogMessage("Verbinding met server succesvol");
                isConnected = true;
                currentReconnectAttempts = 0;
            }
            else
            {
                LogError($"Kan geen verbinding maken met server: {request.error}");
                isConnected = false;
                
                // The counter is reset only by a successful check. With reconnectAttempts at 5,
                // the fifth failed retry leaves it at 5, which is no longer below 5, so retrying
                // stops until a later call succeeds.
                if (autoReconnect && currentReconnectAttempts < reconnectAttempts)
                {
                    currentReconnectAttempts++;
                    LogMessage($"Opnieuw verbinden poging {currentReconnectAttempts}/{reconnectAttempts} over {reconnectDelay} seconden...");
                    yield return new WaitForSeconds(reconnectDelay);
                    // Each retry is a new coroutine rather than a loop; this one ends right after
                    // starting it.
                    StartCoroutine(TestConnection());
                }
            }
        }
    }
    
    /// <summary>
    /// Voer een GET request uit naar de server
    /// </summary>
    public void Get(string endpoint, Dictionary<string, string> parameters = null, Action<bool, string> callback = null)
    {
        NetworkRequest request = new NetworkRequest
        {
            Method = "GET",
            Endpoint = endpoint,
            Parameters = parameters,
            Callback = callback
        };
        
        EnqueueRequest(request);
    }
    
    /// <summary>
    /// Voer een POST request uit naar de server
    /// </summary>
    public void Post<T>(string endpoint, T data, Action<bool, string> callback = null)
    {
        // The data is serialized when Post is called, so changes to the object after the call do
        // not alter the queued body.
        NetworkRequest request = new NetworkRequest
        {
            Method = "POST",
            Endpoint = endpoint,
            JsonData = JsonConvert.SerializeObject(data),
            Callback = callback
        };
        
        EnqueueRequest(request);
    }
    
    /// <summary>
    /// Voer een PUT request uit naar de server
    /// </summary>
    public void Put<T>(string endpoint, T data, Action<bool, string> callback = null)
    {
        NetworkRequest request = new NetworkRequest
        {
            Method = "PUT",
            Endpoint = endpoint,
            JsonData = JsonConvert.SerializeObject(data),
            Callback = callback
        };
        
        EnqueueRequest(request);
    }
    
    /// <summary>
    /// Voer een DELETE request uit naar de server
    /// </summary>
    public void Delete(string endpoint, Action<bool, string> callback = null)
    {
        NetworkRequest request = new NetworkRequest
        {
            Method = "DELETE",
            Endpoint = endpoint,
            Callback = callback
        };
        
        EnqueueRequest(request);
    }
    
    /// <summary>
    /// Voeg een request toe aan de wachtrij
    /// </summary>
    private void EnqueueRequest(NetworkRequest request)
    {
        requestQueue.Enqueue(request);
        
        // If the drain coroutine is still running, it will pick this request up, because its loop
        // checks the queue count again after every request.
        if (!isProcessingQueue)
        {
            StartCoroutine(ProcessRequestQueue());
        }
    }
    
    /// <summary>
    /// Verwerk de wachtrij van netwerkverzoeken
    /// </summary>
    private IEnumerator ProcessRequestQueue()
    {
        isProcessingQueue = true;
        
        while (requestQueue.Count > 0)
        {
            NetworkRequest request = requestQueue.Dequeue();
            // Waiting on the nested coroutine means the next request is dequeued only after this
            // one has finished and run its callback.
            yield return StartCoroutine(ProcessRequest(request));
        }
        
        isProcessingQueue = false;
    }
    
    /// <summary>
    /// Verwerk een enkel netwerkverzoek
    /// </summary>
    private IEnumerator ProcessRequest(NetworkRequest request)
    {
        // Requests made before the first health check succeeds fail at once with a false callback;
        // they are not held until a connection exists.
        if (!isConnected)
        {
            LogError("Geen verbinding met server, verzoek overgeslagen");
            request.Callback?.Invoke(false, "Geen verbinding met server");
            yield break;
        }
        
        // Built as address, colon, port, prefix, endpoint; port 8443, prefix "/api/v1" and
        // endpoint "/login" give "...:8443/api/v1/login", so endpoints should begin with "/".
        string url = $"{serverAddress}:{serverPort}{apiPrefix}{request.Endpoint}";
        
        // Add query parameters voor GET requests
        if (request.Method == "GET" && request.Parameters != null && request.Parameters.Count > 0)
        {
            // Keys and values are URL-escaped and joined with "&", and the trailing "&" is
            // trimmed: {a:1, b:2} becomes "?a=1&b=2".
            url += "?";
            foreach (var param in request.Parameters)
            {
                url += UnityWebRequest.EscapeURL(param.Key) + "=" + UnityWebRequest.EscapeURL(param.Value) + "&";
            }
            url = url.TrimEnd('&');
        }
        
        LogMessage($"Verzoek verzenden: {request.Method} {url}");
        
        UnityWebRequest webRequest = null;
        
        switch (request.Method)
        {
            case "GET":
                webRequest = UnityWebRequest.Get(url);
                break;
            
            case "POST":
                webRequest = new UnityWebRequest(url, "POST");
                // A body, a response buffer and the JSON content type are attached only when there
                // is serialized data.
                if (!string.IsNullOrEmpty(request.JsonData))
                {
                    byte[] bodyRaw = Encoding.UTF8.GetBytes(request.JsonData);
                    webRequest.uploadHandler = new UploadHandlerRaw(bodyRaw);
                    webRequest.downloadHandler = new DownloadHandlerBuffer();
                    webRequest.SetRequestHeader("Content-Type", "application/json");
                }
                break;
            
            case "PUT":
                webRequest = new UnityWebRequest(url, "PUT");
                if (!string.IsNullOrEmpty(request.JsonData))
                {
                    byte[] bodyRaw = Encoding.UTF8.GetBytes(request.JsonData);
                    webRequest.uploadHandler = new UploadHandlerRaw(bodyRaw);
                    webRequest.downloadHandler = new DownloadHandlerBuffer();
                    webRequest.SetRequestHeader("Content-Type", "application/json");
                }
                break;
            
            case "DELETE":
                webRequest = UnityWebRequest.Delete(url);
                // A download buffer is attached so the response text can be handed to the callback
                // like the other methods.
                webRequest.downloadHandler = new DownloadHandlerBuffer();
                break;
        }
        
        if (!string.IsNullOrEmpty(authToken))
        {
            webRequest.SetRequestHeader("Authorization", "Bearer " + authToken);
        }
        
        webRequest.timeout = Mathf.RoundToInt(requestTimeout);
        
        yield return webRequest.SendWebRequest();
        
        if (webRequest.result == UnityWebRequest.Result.Success)
        {
            string responseText = webRequest.downloadHandler.text;
            LogMessage($"Verzoek succesvol: {request.Method} {url}");
            
            // Verwerk authentication token als dit een login request is
            if (request.Endpoint.Contains("/login") || request.Endpoint.Contains("/auth"))
            {
                try
                {
                    var responseData = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseText);
                    if (responseData.ContainsKey("token"))
                    {
                        // The token is stored before the event is raised, so handlers such as
                        // GameServerManager read the new value through GetAuthToken.
                        authToken = responseData["token"].ToString();
                        LogMessage("Authentication token opgeslagen");
                        OnAuthenticationSuccess?.Invoke();
                    }
                }
                catch (Exception e)
                {
                    LogError($"Fout bij verwerken van authenticatie response: {e.Message}");
                }
            }
            
            // Roep de callback aan met succes en response data
            request.Callback?.Invoke(true, responseText);
        }
        else
        {
            LogError($"Verzoek mislukt: {request.Method} {url} - {webRequest.error}");
            request.Callback?.Invoke(false, webRequest.error);
        }
        
        // Disposed only after the callbacks have read downloadHandler.text.
        webRequest.Dispose();
    }
    
    /// <summary>
    /// Stel een authentication token in voor beveiligde requests
    /// </summary>
    public void SetAuthToken(string token)
    {
        authToken = token;
        LogMessage("Nieuw authentication token ingesteld");
    }
    
    /// <summary>
    /// Log een bericht naar de console als debug mode is ingeschakeld
    /// </summary>
    private void LogMessage(string message)
    {
        if (debugMode)
        {
            Debug.Log($"[NetworkManager] {message}");
        }
    }
    
    /// <summary>
    /// Log een error bericht
    /// </summary>
    private void LogError(string message)
    {
        Debug.LogError($"[NetworkManager] {message}");
    }
    
    /// <summary>
    /// Only the scheme, host and port are kept; any path or query in the URL is dropped. When the
    /// URL gives no port, Uri.Port supplies the scheme's default, for example 443 for https.
    /// </summary>
    public void SetServerUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            LogError("SetServerUrl: URL cannot be null or empty");
            return;
        }

        try
        {
            // Parse URL and extract server address and port
            Uri uri = new Uri(url);
            serverAddress = uri.Scheme + "://" + uri.Host;
            serverPort = uri.Port;

            LogMessage($"Server URL updated to: {serverAddress}:{serverPort}");

            // Test connection to new server
            if (gameObject.activeInHierarchy)
            {
                StartCoroutine(TestConnection());
            }
        }
        catch (Exception ex)
        {
            LogError($"SetServerUrl: Invalid URL format - {ex.Message}");
        }
    }

    /// <summary>
    /// Get the current authentication token
    /// </summary>
    public string GetAuthToken()
    {
        return authToken;
    }

    /// <summary>
    /// Parameters are read only for GET requests and JsonData only for POST and PUT; the other
    /// fields are ignored for the remaining methods.
    /// </summary>
    private class NetworkRequest
    {
        public string Method;
        public string Endpoint;
        public Dictionary<string, string> Parameters;
        public string JsonData;
        public Action<bool, string> Callback;
    }
}
