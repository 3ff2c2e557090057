/*
 * Holds a UdpClient aimed at one game server and treats having one as being connected; no
 * datagrams are sent or received here. ConnectToServer always closes the previous client first,
 * and OnDestroy closes it too, so each component holds at most one socket.
 */
using System;
using System.Net.Sockets;
using UnityEngine;

/// <summary>
/// UDP verbinding met de toegewezen game server
/// </summary>
public class UDPGameClient : MonoBehaviour
{
    [Header("Debug")]
    [SerializeField] private bool debugMode = true;
    
    private UdpClient udpClient;
    
    /// <summary>
    /// Verbind met een game server
    /// </summary>
    public void ConnectToServer(string address, int port)
    {
        Disconnect();
        
        try
        {
            // The constructor resolves the address and sets the default remote endpoint without
            // any handshake, so success does not mean a server is listening; on failure udpClient
            // stays null and IsConnected reports false.
            udpClient = new UdpClient(address, port);
            LogMessage($"Verbonden met game server {address}:{port}");
        }
        catch (Exception e)
        {
            LogError($"Kan niet verbinden met game server {address}:{port}: {e.Message}");
        }
    }
    
    /// <summary>
    /// Verbreek de verbinding met de game server
    /// </summary>
    public void Disconnect()
    {
        if (udpClient == null)
        {
            return;
        }
        
        udpClient.Close();
        udpClient = null;
        LogMessage("Verbinding met game server verbroken");
    }
    
    public bool IsConnected()
    {
        return udpClient != null;
    }
    
    private void LogMessage(string message)
    {
        if (debugMode)
        {
            Debug.Log($"[UDPGameClient] {message}");
        }
    }
    
    private void LogError(string error)
    {
        Debug.LogError($"[UDPGameClient] {error}");
    }
    
    private void OnDestroy()
    {
        Disconnect();
    }
}
