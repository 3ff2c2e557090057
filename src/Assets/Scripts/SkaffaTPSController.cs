using UnityEngine;

/// <summary>
/// Third-person speler van SkaffaCity; de test scene zet alleen zijn ID's
/// </summary>
public class SkaffaTPSController : MonoBehaviour
{
    /// <summary>
    /// The spawn test expects PlayerId to equal SystemInfo.deviceUniqueIdentifier.
    /// </summary>
    public string PlayerId { get; set; }
    public string FactionId { get; set; }
}
