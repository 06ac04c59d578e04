// Stand-in for Valheim's camera, HUDs, input and audio settings (not the real game): GameCamera follows the local
// player each LateUpdate, MessageHud prints "[HUD] text", ZInput reads UnityEngine.Input.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Harmony patch targets are marked NoInlining so that an inlined copy never bypasses a patch.

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Object icon = null, bool fixAlignment = false, bool showInLog = false)
    {
        System.Console.WriteLine("[HUD] " + text);
    }
}

/// <summary>The third-person camera: a child Camera (tagged MainCamera) behind the local player's eye.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }

    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_zoomSens = 1f;
    public Vector3 m_offset = new Vector3(0f, 0.3f, 0f);   // from the eye to the point the camera looks over

    private Camera m_camera;
    private float m_distance = 4f;
#pragma warning disable CS0414 // held for the mod's reflection: the distance while flying
    private float m_flyingDistance = 15f;
#pragma warning restore CS0414
    private int m_blockCameraMask;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponentInChildren<Camera>();
        if (m_camera == null)
        {
            var go = new GameObject("Main Camera") { tag = "MainCamera" };
            go.transform.SetParent(transform, false);
            m_camera = go.AddComponent<Camera>();
        }
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        UpdateMouseCapture();
        UpdateCamera();
    }

    /// <summary>The cursor is free while a GUI is open, else locked to the game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }

    /// <summary>Zooms with the wheel, then sits m_distance behind the player's eye along the look direction.</summary>
    private void UpdateCamera()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
        Vector3 eyePos = player.GetEyePoint();
        Vector3 dir = player.GetLookDir();
        Vector3 offsetedEyePos = eyePos + m_offset;
        Vector3 end = offsetedEyePos - dir * m_distance;
        CollideRay2(eyePos, offsetedEyePos, ref end);
        transform.SetPositionAndRotation(end, Quaternion.LookRotation(dir));
    }

    /// <summary>Pulls end in front of the first collider between offsetedEyePos and end (the player's own aside).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CollideRay2(Vector3 eyePos, Vector3 offsetedEyePos, ref Vector3 end)
    {
        Vector3 dir = end - offsetedEyePos;
        float dist = dir.magnitude;
        if (dist < 0.001f) return;
        dir /= dist;
        float best = dist;
        Transform player = Player.m_localPlayer != null ? Player.m_localPlayer.transform : null;
        foreach (RaycastHit hit in Physics.RaycastAll(offsetedEyePos, dir, dist, m_blockCameraMask, QueryTriggerInteraction.Ignore))
            if ((player == null || !hit.collider.transform.IsChildOf(player)) && hit.distance < best)
                best = hit.distance;
        if (best < dist) end = offsetedEyePos + dir * Mathf.Max(0f, best - 0.2f);
    }
}

/// <summary>Health bars over the characters near the local player (each a GameObject, m_gui).</summary>
public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
    }

    public static EnemyHud instance { get; private set; }

    public float m_maxShowDistance = 30f;

    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Player local = Player.m_localPlayer;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c == local || local == null || Vector3.Distance(c.transform.position, local.transform.position) > m_maxShowDistance)
                continue;
            if (!m_huds.TryGetValue(c, out HudData hud))
            {
                var gui = new GameObject("EnemyHud " + c.name);
                gui.transform.SetParent(transform, false);
                m_huds[c] = hud = new HudData { m_character = c, m_gui = gui };
            }
            hud.m_gui.SetActive(true);
        }
        var gone = new List<Character>();
        foreach (var pair in m_huds)
        {
            Character c = pair.Key;
            if (c && local != null && c != local && Vector3.Distance(c.transform.position, local.transform.position) <= m_maxShowDistance)
                continue;
            Destroy(pair.Value.m_gui);
            gone.Add(c);
        }
        foreach (Character c in gone) m_huds.Remove(c);
    }
}

/// <summary>The game's input layer over UnityEngine.Input; buttons are named and mapped to keys.</summary>
public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Attack", KeyCode.Mouse0 }, { "SecondaryAttack", KeyCode.Mouse1 }, { "Block", KeyCode.Mouse2 },
        { "Use", KeyCode.E }, { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A },
        { "Right", KeyCode.D }, { "Run", KeyCode.LeftShift }, { "Jump", KeyCode.Space }, { "Crouch", KeyCode.LeftControl },
    };

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode k) && Input.GetKey(k);

    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode k) && Input.GetKeyDown(k);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetMouseDelta() => new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance { get; private set; }

    public float m_sfxVolume = 1f;      // host

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static float GetSFXVolume() => instance != null ? instance.m_sfxVolume : 1f;
}

/// <summary>The game's settings store: no setting is stored here, each key reads its default.</summary>
public static class PlatformPrefs
{
    public static float GetFloat(string key, float defaultValue) => defaultValue;
}
