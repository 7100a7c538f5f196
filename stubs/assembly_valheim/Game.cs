// Stand-in for the game's Game: the running session, its world-level gear values and the player profile save.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    internal static int m_worldLevel;

    public int m_worldLevelGearBaseAC = 4;
    public int m_worldLevelGearBaseDamage = 8;

    private bool m_shuttingDown;

    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }

    private void Awake()
    {
        instance = this;
        if (GameCamera.instance == null)
        {
            GameObject cameraRoot = new GameObject("GameCamera");
            cameraRoot.AddComponent<GameCamera>();
            GameObject cam = new GameObject("Main Camera");
            cam.transform.SetParent(cameraRoot.transform, false);
            cam.AddComponent<Camera>();
        }
    }

    private void OnDestroy()
    {
        Shutdown();
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Shutdown()
    {
        if (m_shuttingDown)
        {
            return;
        }
        m_shuttingDown = true;
        SavePlayerProfile(true, true);
    }

    /// <summary>
    /// Both flags are ignored, and only the player's name and custom data are written as indented
    /// JSON to GameHost.ProfilePath; nothing is written when that path is empty or there is no
    /// local player, whereas the game saves a fuller binary profile.
    /// </summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool closeSession)
    {
        Player player = Player.m_localPlayer;
        if (string.IsNullOrEmpty(GameHost.ProfilePath) || player == null)
        {
            return;
        }
        PlayerProfileData data = new PlayerProfileData
        {
            name = player.GetPlayerName(),
            customData = new Dictionary<string, string>(player.m_customData)
        };
        string dir = Path.GetDirectoryName(Path.GetFullPath(GameHost.ProfilePath));
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        File.WriteAllText(GameHost.ProfilePath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
    }

    internal sealed class PlayerProfileData
    {
        public string name { get; set; }

        public Dictionary<string, string> customData { get; set; }
    }
}

public class FejdStartup : MonoBehaviour
{
    private static FejdStartup m_instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_instance = this;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    internal float m_distance = 4f;
    internal float m_height = 2.5f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        Vector3 forward = transform.forward;
        forward.y = 0f;
        forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        Vector3 head = player.GetHeadPoint();
        transform.position = head - forward * m_distance + Vector3.up * (m_height - player.m_height);
        transform.rotation = Quaternion.LookRotation(head - transform.position);
    }
}

public class Utils
{
    public static Camera GetMainCamera()
    {
        return Camera.main;
    }
}

public class ZInput
{
    /// <summary>
    /// Buttons come from this fixed key table and any other name gives false, whereas the game's
    /// ZInput reads them from rebindable bindings.
    /// </summary>
    public static bool GetButtonDown(string name)
    {
        switch (name)
        {
            case "Attack": return Input.GetMouseButtonDown(0);
            case "SecondaryAttack": return Input.GetMouseButtonDown(2);
            case "Block": return Input.GetMouseButtonDown(1);
            case "Jump": return Input.GetKeyDown(KeyCode.Space);
            case "Run": return Input.GetKeyDown(KeyCode.LeftShift);
            case "Use": return Input.GetKeyDown(KeyCode.E);
            case "Map": return Input.GetKeyDown(KeyCode.M);
            case "Inventory": return Input.GetKeyDown(KeyCode.Tab);
            case "Forward": return Input.GetKeyDown(KeyCode.W);
            case "Backward": return Input.GetKeyDown(KeyCode.S);
            case "Left": return Input.GetKeyDown(KeyCode.A);
            case "Right": return Input.GetKeyDown(KeyCode.D);
            default: return false;
        }
    }
}
