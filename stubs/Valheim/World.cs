// Stand-in for Valheim's world objects (not the real game): water volumes, floating objects, effect lists, timed
// destruction, terrain, build pieces, and trees and rocks that break when their health runs out.
using System.Collections.Generic;
using UnityEngine;

/// <summary>Water whose calm surface stands at the object's height (over the whole ground unless it has a collider).</summary>
public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();

    private void Awake() => Instances.Add(this);

    private void OnDestroy() => Instances.Remove(this);

    /// <summary>The surface height at point: the calm level (there are no waves here, whatever waveFactor).</summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => transform.position.y;

    public LiquidType GetLiquidType() => LiquidType.Water;
}

/// <summary>Something that floats; m_impactEffects play when it hits the water.</summary>
public class Floating : MonoBehaviour
{
    public static List<Floating> Instances { get; } = new List<Floating>();

    public EffectList m_impactEffects = new EffectList();

    private void Awake() => Instances.Add(this);

    private void OnDestroy() => Instances.Remove(this);
}

/// <summary>A list of effect prefabs that are instantiated together.</summary>
[System.Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        foreach (EffectData e in m_effectPrefabs)
            if (e != null && e.m_enabled && e.m_prefab != null) return true;
        return false;
    }

    /// <summary>Instantiates each enabled effect (of the variant, if one is given) at the position.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            if (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant) continue;
            Quaternion rot = e.m_randomRotation ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) : baseRot;
            GameObject go = Object.Instantiate(e.m_prefab, basePos, rot);
            if (e.m_scale) go.transform.localScale *= scale;
            if ((e.m_attach || e.m_follow) && baseParent != null) go.transform.SetParent(baseParent, true);
            created.Add(go);
        }
        return created.ToArray();
    }

    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }
}

/// <summary>Destroys its object m_timeout seconds after Trigger (or after Awake, if m_triggerOnAwake).</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;

    private void Awake()
    {
        if (m_triggerOnAwake) Trigger();
    }

    public void Trigger() => Trigger(m_timeout);

    public void Trigger(float timeout) => Destroy(gameObject, timeout);
}

/// <summary>Marks terrain (the game's height map).</summary>
public class Heightmap : MonoBehaviour
{
}

/// <summary>A build piece; m_creator is the player id of whoever placed it (0: part of the world).</summary>
public class Piece : MonoBehaviour
{
    public long m_creator;

    public bool IsPlacedByPlayer() => m_creator != 0L;
}

/// <summary>Shared by the trees and rocks below: damage lowers the health; at 0 the object is destroyed.</summary>
internal static class Breakable
{
    internal static void Hit(MonoBehaviour target, ref float health, float damage)
    {
        if (damage <= 0f || health <= 0f) return;
        health -= damage;
        if (health > 0f) return;
        ZNetView nview = target.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.Destroy();
        else Object.Destroy(target.gameObject);
    }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public void Damage(HitData hit) => Breakable.Hit(this, ref m_health, hit.m_damage.m_chop);
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public void Damage(HitData hit) => Breakable.Hit(this, ref m_health, hit.m_damage.m_chop);
}

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit) => Breakable.Hit(this, ref m_health, hit.m_damage.m_pickaxe);
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit) => Breakable.Hit(this, ref m_health, hit.m_damage.m_pickaxe);
}
