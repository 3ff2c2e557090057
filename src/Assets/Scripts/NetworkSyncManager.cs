/*
 * Polls the backend's player list through NetworkManager every syncInterval seconds in one
 * coroutine and keeps the last reported total for GetPlayerCount. StartSyncing and StopSyncing
 * check the stored coroutine, so repeated starts don't stack loops, and stopping resets the count
 * to zero.
 */
using System.Collections;
using UnityEngine;
using Newtonsoft.Json.Linq;

/// <summary>
/// Haalt regelmatig de spelers online op via de NetworkManager
/// </summary>
public class NetworkSyncManager : MonoBehaviour
{
    [Header("Sync Settings")]
    [Tooltip("Tijd tussen synchronisaties in seconden")]
    public float syncInterval = 1f;
    
    private Coroutine syncCoroutine;
    private int playerCount = 0;
    
    public void StartSyncing()
    {
        if (syncCoroutine == null)
        {
            syncCoroutine = StartCoroutine(SyncLoop());
        }
    }
    
    public void StopSyncing()
    {
        if (syncCoroutine != null)
        {
            StopCoroutine(syncCoroutine);
            syncCoroutine = null;
        }
        
        playerCount = 0;
    }
    
    public int GetPlayerCount()
    {
        return playerCount;
    }
    
    private IEnumerator SyncLoop()
    {
        while (true)
        {
            // A new request is sent each interval without waiting for the previous answer, so with
            // a slow backend several can be in flight and the last to answer sets the count.
            NetworkManager.Instance.Get("/players", null, (success, response) =>
            {
                // Een antwoord na StopSyncing telt niet meer
                if (success && syncCoroutine != null)
                {
                    playerCount = (int)JObject.Parse(response)["data"]["totalPlayers"];
                }
            });
            
            yield return new WaitForSeconds(syncInterval);
        }
    }
}
