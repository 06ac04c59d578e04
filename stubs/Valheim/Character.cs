// Stand-in for Valheim's Character and Humanoid (not the real game): health, a plain motion step (no gravity:
// moves by the input's velocity), ground contact and fall damage, water level, noise, status effects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Harmony patch targets are marked NoInlining so that an inlined copy never bypasses a patch.

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}

public enum LiquidType { Water, Tar }

public class Character : MonoBehaviour, IDestructible
{
    private static readonly List<Character> s_characters = new List<Character>();

    public float m_health = 100f;       // current health
    public float m_maxHealth = 100f;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public float m_swimSpeed = 2f;
    public float m_swimDepth = 1.4f;
    public float m_height = 1.8f;
    public Transform m_eye;             // optional: eye point and look direction
    public EffectList m_waterEffects = new EffectList();
    public EffectList m_swimEffects = new EffectList();

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected SEMan m_seman;
    private ZSyncAnimation m_zanim;

    protected Vector3 m_moveDir;
    protected float m_lookPitch;
    private bool m_run;
    private bool m_walk;
    private bool m_crouch;
    private bool m_dead;
    private float m_noiseRange;

    private Vector3 m_currentVel;
    private Vector3 m_bodyVelocityCached;
    private Vector3 m_lastPos;
    private bool m_groundContact;
    private float m_lastGroundTouch;
    private bool m_falling;
    private float m_fall;               // distance fallen since leaving the ground
    private float m_fallTimer;

    private float m_waterLevel = -10000f;
    private float m_tarLevel = -10000f;
    private float m_liquidLevel = -10000f;
    private float m_cashedInLiquidDepth;
    private GameObject[] m_waterEffects_instances;
    private float m_lastSwimEffect;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_seman = new SEMan(this);
        m_lastPos = transform.position;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    /// <summary>The physics step: status effects, water, ground contact (and falls), motion, body, velocity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CustomFixedUpdate(float dt)
    {
        m_seman.Update(dt);
        UpdateContinousEffects();
        UpdateWater(dt);
        UpdateGroundContact(dt);
        if (IsSwimming()) UpdateSwimming(dt);
        else UpdateWalking(dt);
        UpdateBody(dt);
        SyncVelocity();
        m_noiseRange = Mathf.Max(0f, m_noiseRange - dt * 10f);
        m_lastPos = transform.position;
    }

    // ---- motion ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWalking(float dt)
    {
        float speed = m_run ? m_runSpeed : m_walk || m_crouch ? m_walkSpeed * 0.5f : m_walkSpeed;
        m_currentVel = m_moveDir * speed;
        if (m_currentVel.sqrMagnitude > 0.01f) AddNoise(m_run ? 30f : 15f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSwimming(float dt)
    {
        m_currentVel = m_moveDir * m_swimSpeed;
        OnSwimming(m_currentVel, dt);
    }

    /// <summary>Swim effects, at most once a second while moving.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSwimming(Vector3 targetVel, float dt)
    {
        if (targetVel.sqrMagnitude < 0.01f || Time.time - m_lastSwimEffect < 1f) return;
        m_lastSwimEffect = Time.time;
        m_swimEffects.Create(transform.position, transform.rotation);
    }

    /// <summary>Moves the character by its velocity (a kinematic body stays put) and hands the velocity to the body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBody(float dt)
    {
        if (m_body != null && m_body.isKinematic) return;
        transform.position += m_currentVel * dt;
        if (m_body != null) m_body.linearVelocity = m_currentVel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SyncVelocity() => m_bodyVelocityCached = m_body != null ? m_body.linearVelocity : m_currentVel;

    public void SetVelocity(Vector3 vel)
    {
        m_currentVel = vel;
        if (m_body != null) m_body.linearVelocity = vel;
    }

    public void SetRun(bool run) => m_run = run;

    public void SetWalk(bool walk) => m_walk = walk;

    public bool IsCrouching() => m_crouch;

    protected void SetCrouch(bool crouch) => m_crouch = crouch;

    public bool IsOnGround() => m_groundContact;

    // ---- ground and falls ----

    /// <summary>Ground within 0.3 m below the feet (own colliders and triggers aside); landing after a fall runs CheckFall.</summary>
    private void UpdateGroundContact(float dt)
    {
        Vector3 pos = transform.position;
        if (m_falling && m_lastPos.y > pos.y) m_fall += m_lastPos.y - pos.y;
        m_groundContact = false;
        foreach (RaycastHit hit in Physics.RaycastAll(pos + Vector3.up * 0.5f, Vector3.down, 0.8f, ~(1 << 2), QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.transform.IsChildOf(transform)) continue;
            m_groundContact = true;
            break;
        }
        if (m_groundContact)
        {
            if (m_falling) CheckFall();
            m_falling = false;
            m_fall = 0f;
            m_fallTimer = 0f;
            m_lastGroundTouch = Time.time;
        }
        else
        {
            m_falling = true;
            m_fallTimer += dt;
        }
    }

    /// <summary>On landing: a fall of more than 4 m hurts (100 at 20 m); a deadly one is a death by fall.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckFall()
    {
        if (m_fall <= 4f) return;
        float damage = ModifyFallDamage(Mathf.Clamp01((m_fall - 4f) / 16f) * 100f);
        if (damage <= 0f) return;
        if (damage >= GetHealth())
        {
            DeathByFall();
            return;
        }
        var hit = new HitData { m_hitType = HitData.HitType.Fall, m_point = transform.position, m_dir = Vector3.down };
        hit.m_damage.m_damage = damage;
        Damage(hit);
    }

    /// <summary>
    /// Returns the damage unchanged, whereas in the game status effects can lower fall damage at
    /// this point.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float ModifyFallDamage(float damage) => damage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DeathByFall()
    {
        m_health = 0f;
        OnDeath();
    }

    // ---- damage and health ----

    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    /// <summary>
    /// Applies the hit at once with this machine's id, whereas the game sends it as an RPC through
    /// the ZNetView to the character's owner.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(ZNet.GetUID(), hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        ApplyDamage(hit, true, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        // Both flags are ignored and the total is subtracted as it is, whereas in the game they
        // govern damage text and hit effects.
        m_health = Mathf.Max(0f, m_health - hit.GetTotalDamage());
        if (m_health <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        m_dead = true;
        if (m_zanim != null) m_zanim.SetBool("dead", true);
    }

    public bool IsDead() => m_dead;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;

    public void Heal(float hp, bool showText = true)
    {
        // showText is ignored, whereas the game floats a heal number when it is set.
        if (!m_dead) m_health = Mathf.Min(m_health + hp, m_maxHealth);
    }

    // ---- water ----

    /// <summary>Reads the calm surface of the water volumes here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWater(float dt)
    {
        float level = -10000f;
        foreach (WaterVolume v in WaterVolume.Instances)
            if (v) level = Mathf.Max(level, v.GetWaterSurface(transform.position, 0f));
        SetLiquidLevel(level, LiquidType.Water, null);
        m_cashedInLiquidDepth = CalculateLiquidDepth();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type == LiquidType.Water) m_waterLevel = level;
        else m_tarLevel = level;
        m_liquidLevel = Mathf.Max(m_waterLevel, m_tarLevel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float CalculateLiquidDepth() => Mathf.Max(0f, m_liquidLevel - transform.position.y);

    public bool InWater() => m_waterLevel > transform.position.y;
    public bool IsSwimming() => m_cashedInLiquidDepth > m_swimDepth;

    /// <summary>The water effects run while the character stands in water.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContinousEffects() => SetupContinuousEffect(InWater(), m_waterEffects, ref m_waterEffects_instances);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupContinuousEffect(bool enabled, EffectList effects, ref GameObject[] instances)
    {
        if (enabled && instances == null)
        {
            instances = effects.Create(transform.position, transform.rotation, transform);
        }
        else if (!enabled && instances != null)
        {
            foreach (GameObject go in instances)
                if (go) Destroy(go);
            instances = null;
        }
    }

    // ---- noise, effects, attach ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddNoise(float range) => m_noiseRange = Mathf.Max(m_noiseRange, range);

    public float GetNoiseRange() => m_noiseRange;

    public SEMan GetSEMan() => m_seman;

    /// <summary>Adds the status effect of that name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddSE(string name) => m_seman.AddStatusEffect(name.GetStableHashCode(), true);

    /// <summary>Leaves a chair or bed (nothing attaches here).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStop()
    {
    }

    // ---- where it is and where it looks ----

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (m_height * 0.5f);

    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * (m_height - 0.2f);

    /// <summary>The facing (the body's yaw) tilted by the look pitch.</summary>
    public Vector3 GetLookDir() =>
        m_eye != null ? m_eye.forward : Quaternion.Euler(m_lookPitch, transform.eulerAngles.y, 0f) * Vector3.forward;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
}

/// <summary>A character that holds items: m_rightItem is the equipped one.</summary>
public class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;
    protected Attack m_currentAttack;

    /// <summary>Puts the item in the right hand (the host's `equip`).</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        // Accepts any item, null included, and always reports success, whereas the game refuses
        // items that cannot be equipped.
        m_rightItem = item;
        return true;
    }


    protected bool StartAttack(Character target, bool secondaryAttack)
    {
        m_currentAttack = new Attack();
        return m_currentAttack.Start(this, m_rightItem, secondaryAttack);
    }
}

/// <summary>One swing of the held item.</summary>
public class Attack
{
    /// <summary>
    /// Always succeeds and does nothing, whereas the game's Start can refuse, for instance without
    /// enough stamina.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, bool secondary) => true;
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Impact, Turret }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public int m_toolTier;
    public bool m_blockable;
    public bool m_dodgeable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public Collider m_hitCollider;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;

    /// <summary>What hurts a character (tool damage, chop and pickaxe, aside).</summary>
    public float GetTotalDamage()
    {
        DamageTypes d = m_damage;
        return d.m_damage + d.m_blunt + d.m_pierce + d.m_fire;
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker() =>
        m_attacker == ZDOID.None ? null : Character.GetAllCharacters().Find(c => c && c.GetZDOID() == m_attacker);
}

public class Skills
{
    public enum SkillType { None, Swords, Clubs, Axes, Pickaxes, Bows, Crossbows }
}

public class StatusEffect
{
    public int m_nameHash;
    public float m_ttl;                 // lifetime in seconds; 0 = until removed
    public float m_time;                // seconds since it started

    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
}

/// <summary>A character's status effects; each runs until its m_ttl.</summary>
public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) => m_character = character;

    /// <summary>
    /// itemLevel and skillLevel are ignored, and a new effect is bare with m_ttl 0, so Update never
    /// ends it, whereas the game builds the effect from its configured prefab.
    /// </summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se != null)
        {
            if (resetTime) se.m_time = 0f;
            return se;
        }
        se = new StatusEffect { m_nameHash = nameHash };
        m_statusEffects.Add(se);
        return se;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s.m_nameHash == nameHash);

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects) se.m_time += dt;
        m_statusEffects.RemoveAll(s => s.IsDone());
    }
}

/// <summary>The animator's parameters, held by name hash.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();

    public void SetBool(string name, bool value) => m_bools[name.GetStableHashCode()] = value;
    public void SetBool(int hash, bool value) => m_bools[hash] = value;
    public void SetFloat(string name, float value) => m_floats[name.GetStableHashCode()] = value;
    public void SetFloat(int hash, float value) => m_floats[hash] = value;
}

/// <summary>Footsteps: every m_stepDistance metres walked on the ground is a step with its effects.</summary>
public class FootStep : MonoBehaviour
{
    [System.Flags]
    public enum GroundMaterial { None = 0, Default = 1, Water = 2, Stone = 4, Wood = 8, GenericGround = 16 }

    public float m_stepDistance = 1.6f;
    public EffectList m_effects = new EffectList();
    public int m_steps;                 // host/tests: steps taken so far

    private Character m_character;
    private Vector3 m_lastPosition;
    private float m_distanceAccumulator;

    private void Start()
    {
        m_character = GetComponentInParent<Character>();
        m_lastPosition = transform.position;
    }

    private void Update() => CustomUpdate(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CustomUpdate(float dt) => UpdateFootlessFootstep(dt);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFootlessFootstep(float dt)
    {
        Vector3 pos = transform.position;
        Vector3 moved = pos - m_lastPosition;
        m_lastPosition = pos;
        if (m_character == null || !m_character.IsOnGround()) return;
        moved.y = 0f;
        m_distanceAccumulator += moved.magnitude;
        if (m_distanceAccumulator < m_stepDistance) return;
        m_distanceAccumulator = 0f;
        OnFoot();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnFoot()
    {
        m_steps++;
        DoEffect(transform.position);
    }

    /// <summary>The step's effects at the point; their sounds are marked as the character's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoEffect(Vector3 point)
    {
        GroundMaterial material = GetGroundMaterial(m_character, point);
        if (material == GroundMaterial.None) return;
        ZDOID creator = m_character != null ? m_character.GetZDOID() : ZDOID.None;
        foreach (GameObject go in m_effects.Create(point, transform.rotation))
            foreach (ZSFX sfx in go.GetComponentsInChildren<ZSFX>(true))
                sfx.m_sfxCreator = creator;
    }

    /// <summary>
    /// Only water or generic ground is told apart here, whereas the game reads the material of the
    /// ground under the point.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GroundMaterial GetGroundMaterial(Character character, Vector3 point) =>
        character != null && character.InWater() ? GroundMaterial.Water : GroundMaterial.GenericGround;
}

/// <summary>Receives the animation's events (no animator runs here, so nothing sends them).</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private FootStep m_footStep;
#pragma warning disable CS0169 // held for the mod's reflection: the looping sound's object
    private GameObject m_loopAudioSource;
#pragma warning restore CS0169

    private void Start()
    {
        m_character = GetComponentInParent<Character>();
        m_footStep = GetComponentInParent<FootStep>();
    }

    /// <summary>The animation's foot-down event: a step.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FootStep(int foot)
    {
        if (m_footStep != null) m_footStep.OnFoot();
    }
}

/// <summary>A sound effect: plays its AudioSource when it starts.</summary>
public class ZSFX : MonoBehaviour
{
    internal ZDOID m_sfxCreator = ZDOID.None;

    private void Start() => Play();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play()
    {
        // Plays whatever clip the AudioSource already holds, without the random clip, pitch and
        // volume the game's ZSFX applies.
        AudioSource source = GetComponent<AudioSource>();
        if (source != null) source.Play();
    }
}
