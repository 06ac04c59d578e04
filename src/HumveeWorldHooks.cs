/*
 * Per-frame hook that runs debris cleanup when its key is pressed and keeps the local player
 * invulnerable while seated or exit-protected. Once a local player exists, it also caches the
 * world name for trunk persistence every two seconds.
 */
using UnityEngine;

namespace HmmwvMod;

internal class HumveeWorldHooks : MonoBehaviour
{
    internal static HumveeWorldHooks Instance { get; private set; }

    private float _nextCacheTime;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        // Clears the static reference only if it still points here, so a newer instance that
        // already replaced it in Awake is kept.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void Update()
    {
        if (HumveeInput.WasCleanupPressed())
        {
            HumveeDebrisCleanup.TryCleanupNearby();
        }

        var local = Player.m_localPlayer;
        if (local != null)
        {
            HumveeSeating.ClearLogoutFlag();
            if (HumveeSeating.IsLocalPlayerSeatedNow() || HumveeSeating.IsExitProtected(local))
            {
                HumveePlayerUtil.KeepInvulnerable(local);
            }
        }

        if (local == null)
        {
            return;
        }

        if (Time.time < _nextCacheTime)
        {
            return;
        }

        _nextCacheTime = Time.time + 2f;
        HumveeTrunkPersistence.CacheWorldName();
    }
}
