using UnityEngine;

namespace HmmwvMod;

/// <summary>120 mm shell prefabs, delegated to <see cref="GunRoundAssets"/>.</summary>
internal static class AbramsShellAssets
{
    /// <summary>
    /// Both members forward to GunRoundAssets; this class holds no state.
    /// </summary>
    internal static void Initialize() => GunRoundAssets.Initialize();

    internal static GameObject Prefab(bool incendiary) => GunRoundAssets.Shell120(incendiary);
}
