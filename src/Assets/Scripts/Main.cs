/*
 * On Awake, asks for the advertising ID and keeps it in deviceAdvertID when it arrives; Start
 * opens the game through NewGame.
 */
using UnityEngine;

public class Main : MonoBehaviour
{
    public static string deviceAdvertID = string.Empty;

    void Awake()
    {
        Application.RequestAdvertisingIdentifierAsync((string advertisingId, bool trackingEnabled, string error) =>
        {
            deviceAdvertID = advertisingId;
        });
    }

    void Start()
    {
        Gameplay.master.NewGame(); // the game opens on level select
    }
}
