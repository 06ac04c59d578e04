// Stand-in for Valheim's Player and PlayerController (not the real game): the local player's Update reads the input
// (TakeInput), hands the controls on (SetControls), turns with the mouse and runs the build tool (UpdatePlacement).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Harmony patch targets are marked NoInlining so that an inlined copy never bypasses a patch.

public class Player : Humanoid
{
    public static Player m_localPlayer;                 // host: the player this machine controls

    private static readonly List<Player> s_players = new List<Player>();

    public long m_playerID = 1001L;                     // host: the profile's player id
    public string m_playerName = "Player";              // host
    public float m_maxStamina = 100f;
    public float m_stamina = 100f;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    public float GetStamina() => m_stamina;

    public float GetMaxStamina() => m_maxStamina;

    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);


    /// <summary>Build mode: a tool (the hammer) is in the right hand.</summary>
    public bool InPlaceMode() => m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool;

    /// <summary>The local player's frame: input, mouse look, controls, then the build tool.</summary>
    private void Update()
    {
        if (this != m_localPlayer || IsDead()) return;
        bool takeInput = TakeInput();
        Vector3 movedir = Vector3.zero;
        if (takeInput)
        {
            Vector2 look = ZInput.GetMouseDelta();
            transform.Rotate(0f, look.x, 0f, Space.World);
            m_lookPitch = Mathf.Clamp(m_lookPitch - look.y, -89f, 89f);
            float fwd = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
            float side = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
            Quaternion yaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            movedir = yaw * new Vector3(side, 0f, fwd);
            if (movedir.sqrMagnitude > 1f) movedir.Normalize();
        }
        SetControls(movedir,
            takeInput && ZInput.GetButtonDown("Attack"), takeInput && ZInput.GetButton("Attack"),
            takeInput && ZInput.GetButtonDown("SecondaryAttack"), takeInput && ZInput.GetButton("SecondaryAttack"),
            takeInput && ZInput.GetButtonDown("Block"), takeInput && ZInput.GetButton("Block"),
            takeInput && ZInput.GetButtonDown("Jump"), takeInput && ZInput.GetButtonDown("Crouch"),
            takeInput && ZInput.GetButton("Run"), false, false);
        UpdatePlacement(takeInput, Time.deltaTime);
    }

    /// <summary>The player takes game input unless a GUI has it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !InventoryGui.IsVisible();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        SetRun(run);
        if (crouch) SetCrouch(!IsCrouching());
        if (InPlaceMode()) return;
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }

    /// <summary>The build tool's frame: no build pieces exist here, so it places nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
    }
}

/// <summary>In the game it feeds the player's controls; here Player.Update does that.</summary>
public class PlayerController : MonoBehaviour
{
}
