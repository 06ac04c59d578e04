/*
 * Holds a vehicle's id, display name, prefab and broken flag; it counts as loaded once Prefab is
 * set.
 */
using UnityEngine;

namespace HmmwvMod
{
    internal sealed class HumveeVehicleDef
    {
        internal string Id;
        internal string DisplayName;
        internal GameObject Prefab;
        internal bool IsBroken;

        internal bool IsLoaded => Prefab != null;
    }
}
