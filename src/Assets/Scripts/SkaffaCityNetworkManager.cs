using System;
using UnityEngine;

/// <summary>
/// SkaffaCity specifieke verzoeken (login, speler registratie) via de NetworkManager
/// </summary>
public class SkaffaCityNetworkManager : MonoBehaviour
{
    /// <summary>
    /// Log in; de NetworkManager bewaart het token en meldt OnAuthenticationSuccess
    /// </summary>
    public void Login(string username, string password, Action<bool, string> callback)
    {
        // The anonymous type's member names become the JSON keys username and password.
        NetworkManager.Instance.Post("/auth/login", new { username, password }, callback);
    }
    
    /// <summary>
    /// Registreer een speler bij de server
    /// </summary>
    public void RegisterPlayer(string playerId, Vector3 position, Vector3 rotation, float health, int factionId, string username, Action<bool, string> callback)
    {
        // Each vector goes as a nested object with x, y and z keys.
        var playerData = new
        {
            playerId,
            position = new { position.x, position.y, position.z },
            rotation = new { rotation.x, rotation.y, rotation.z },
            health,
            factionId,
            username
        };
        
        NetworkManager.Instance.Post("/players/register", playerData, callback);
    }
}
