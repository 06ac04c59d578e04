/*
 * Runs a click-to-place preview for spawning a vehicle. Begin builds a translucent copy of the
 * chosen prefab. Each frame, Update moves that copy to where the camera aims, turns it with the
 * scroll wheel and tints it green or red from Validate; on a left click it hands the position and
 * yaw to HumveeSpawner.SpawnFromGarage. Cancel tears the ghost down on every way out. A non-null
 * _def is what makes placement active, and a Harmony postfix zeroes the scroll wheel for every
 * other reader while it is.
 */
using System;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Preview placement before a garage spawn: translucent ghost, aim at a spot, scroll to rotate,
    /// left click to drop it there, right click or Esc to call it off.
    ///
    /// The ghost is a real prefab copy, so it shows what will appear.
    /// </summary>
    internal class VehiclePlacement : MonoBehaviour
    {
        internal static VehiclePlacement Instance { get; private set; }
        internal static bool IsActive => Instance != null && Instance._def != null;
        /// <summary>
        /// True only around this component's own scroll read, which lets that read pass through the
        /// postfix that zeroes the wheel for everyone else.
        /// </summary>
        internal static bool ReadingScroll;

        private const float MaxDistance = 40f;
        private const float MaxDistanceAircraft = 120f;
        private const float MaxSlopeDeg = 32f;
        /// <summary>
        /// Height above the hull bottom that the footprint box skips, capped at 40% of the bounds
        /// height, so contact with the ground does not block placement.
        /// </summary>
        private const float GroundClearance = 0.45f;
        private const float RotateStepDeg = 15f;
        private const float ConfirmGrace = 0.3f;

        private HumveeVehicleDef _def;
        private GameObject _ghostRoot;
        private GameObject _ghostModel;
        private Material _ghostMat;
        private Bounds _local;
        private float _yaw;
        private float _startedAt;

        private bool _valid;
        private string _reason = "";
        private bool _hasHit;
        private Vector3 _spawnPos;

        private int _aimMask;
        private int _blockMask;

        private static readonly Color GhostOk = new Color(0.25f, 1f, 0.35f, 0.38f);
        private static readonly Color GhostBad = new Color(1f, 0.22f, 0.2f, 0.42f);
        /// <summary>
        /// OverlapBoxNonAlloc fills at most 16 hits. Any single non-ghost hit already fails
        /// validation, so more are never needed.
        /// </summary>
        private readonly Collider[] _overlap = new Collider[16];

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            Cancel();
            if (Instance == this) Instance = null;
        }

        internal void Begin(HumveeVehicleDef def)
        {
            // Clears any earlier preview first, so calling Begin twice leaves only one ghost.
            Cancel();

            Player player = Player.m_localPlayer;
            if (player == null || def == null || def.Prefab == null) return;

            // The aim mask includes terrain but no character layers. The block mask drops terrain
            // and adds character layers, so ground under the footprint never counts as an obstacle
            // while characters do.
            _aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            _blockMask = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece", "vehicle",
                "character", "character_net", "character_ghost", "character_noenv");

            _ghostRoot = new GameObject("VehiclePlacementGhost");
            // The ghost goes on the Ignore Raycast layer, or index 2 (Unity's fixed slot for it)
            // if the name lookup fails; neither mask includes that layer.
            int ignore = LayerMask.NameToLayer("Ignore Raycast");
            _ghostModel = VehicleModelCopy.Build(def, _ghostRoot.transform, ignore < 0 ? 2 : ignore);
            if (_ghostModel == null)
            {
                UnityEngine.Object.Destroy(_ghostRoot);
                _ghostRoot = null;
                HumveeHud.Center("Spawn preview failed — see BepInEx log");
                return;
            }

            _ghostMat = VehicleModelCopy.MakeGhostMaterial();
            // Every renderer of the copy gets the one shared ghost material and no shadows, so
            // tinting that material later recolours all of them at once.
            foreach (Renderer r in _ghostModel.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                if (_ghostMat != null)
                {
                    Material[] mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++) mats[i] = _ghostMat;
                    r.sharedMaterials = mats;
                }
            }
            _ghostModel.SetActive(true);

            // Fallback bounds used when the copy reports none: 2.5 by 2 by 5 m, centred 1 m up.
            if (!VehicleModelCopy.LocalBounds(_ghostModel, _ghostRoot.transform, out _local))
                _local = new Bounds(Vector3.up, new Vector3(2.5f, 2f, 5f));

            Vector3 aim = player.GetLookDir();
            aim.y = 0f;
            // Looking almost straight up or down leaves a near-zero flat vector, so the player's
            // facing is used instead.
            if (aim.sqrMagnitude < 0.001f) aim = player.transform.forward;
            _yaw = Quaternion.LookRotation(aim.normalized, Vector3.up).eulerAngles.y;

            // _def is assigned only after the ghost is ready, so IsActive stays false on every
            // failed setup. The ghost stays hidden until UpdateGhost finds a hit.
            _def = def;
            _startedAt = Time.time;
            _ghostRoot.SetActive(false);
        }

        internal void Cancel()
        {
            // Each step is guarded, so repeated calls do nothing more. Destroying the root also
            // removes the model beneath it.
            _def = null;
            if (_ghostRoot != null) UnityEngine.Object.Destroy(_ghostRoot);
            if (_ghostMat != null) UnityEngine.Object.Destroy(_ghostMat);
            _ghostRoot = null;
            _ghostModel = null;
            _ghostMat = null;
        }

        private void Update()
        {
            if (_def == null) return;

            Player player = Player.m_localPlayer;
            // Any of these states ends the preview without a message.
            if (player == null || player.IsDead() || HumveeSeating.IsLocalPlayerSeatedNow() ||
                player.InPlaceMode() ||
                (HumveeGarageMenu.Instance != null && HumveeGarageMenu.Instance.IsOpen))
            {
                Cancel();
                return;
            }

            if (Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Escape) ||
                ZInput.GetButtonDown("SecondaryAttack"))
            {
                Cancel();
                HumveeHud.Center("Spawn cancelled");
                return;
            }

            ReadingScroll = true;
            float scroll;
            try { scroll = ZInput.GetMouseScrollWheel(); }
            finally { ReadingScroll = false; }
            if (Mathf.Abs(scroll) > 0.01f)
            {
                // Only the sign of the wheel counts: each frame with wheel movement turns the
                // ghost 15 degrees, or 5 with Left Shift held, so two scrolling frames forward add
                // 30.
                float step = Input.GetKey(KeyCode.LeftShift) ? 5f : RotateStepDeg;
                _yaw += Mathf.Sign(scroll) * step;
            }

            UpdateGhost(player);

            // Within 0.3 s of Begin the ghost keeps following the aim, but confirming is held
            // back.
            if (Time.time - _startedAt < ConfirmGrace) return;
            if (!Input.GetMouseButtonDown(0) && !ZInput.GetButtonDown("Attack")) return;

            if (!_valid)
            {
                HumveeHud.Center(string.IsNullOrEmpty(_reason) ? "Can't spawn here" : _reason);
                return;
            }

            // These values are copied out before Cancel, which sets _def to null.
            var def = _def;
            Vector3 pos = _spawnPos;
            Quaternion rot = Quaternion.Euler(0f, _yaw, 0f);
            Cancel();
            // The spawn uses the raw hit point, not the raised ghost position.
            HumveeSpawner.Instance?.SpawnFromGarage(player, def, pos, rot);
        }

        private void UpdateGhost(Player player)
        {
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null)
            {
                _hasHit = false;
                return;
            }

            float maxRange = C130Config.IsC130(_def.Id) ? MaxDistanceAircraft : MaxDistance;
            // Casting 15 m past the limit lets an aim that is slightly too far still hit, so it
            // reports Too far instead of Aim at the ground.
            _hasHit = Physics.Raycast(cam.position, cam.forward, out RaycastHit hit,
                maxRange + 15f, _aimMask, QueryTriggerInteraction.Ignore);
            if (!_hasHit)
            {
                _ghostRoot.SetActive(false);
                _valid = false;
                _reason = "Aim at the ground";
                return;
            }

            Quaternion rot = Quaternion.Euler(0f, _yaw, 0f);
            // Snap the hull bottom to the aim point.
            Vector3 pos = hit.point - Vector3.up * _local.min.y + Vector3.up * 0.05f;
            // Example: with a bounds bottom at -0.3, the root goes 0.35 above the hit, leaving the
            // hull 5 cm clear. This transform must be set before Validate, which reads it.
            _ghostRoot.transform.SetPositionAndRotation(pos, rot);
            _ghostRoot.SetActive(true);
            _spawnPos = hit.point;

            _valid = Validate(player, hit, maxRange, out _reason);
            if (_ghostMat != null) _ghostMat.color = _valid ? GhostOk : GhostBad;
        }

        private bool Validate(Player player, RaycastHit hit, float maxDist, out string reason)
        {
            reason = "";

            Vector3 flat = hit.point - player.transform.position;
            flat.y = 0f;
            if (flat.magnitude > maxDist) { reason = "Too far"; return false; }

            if (Vector3.Angle(hit.normal, Vector3.up) > MaxSlopeDeg) { reason = "Too steep"; return false; }

            // Footprint test at ground level: anything solid or standing inside means something is
            // in the way. Triggers and the ghost itself are ignored.
            Transform t = _ghostRoot.transform;
            Vector3 size = _local.size;
            // For a hull 2 m tall, fy is 0.45 and half.y is 0.775, so the box spans 0.45 to 2.0 m
            // above the bottom; in x and z it covers 92% of the bounds.
            float fy = Mathf.Min(GroundClearance, size.y * 0.4f);
            Vector3 half = new Vector3(size.x * 0.46f, (size.y - fy) * 0.5f, size.z * 0.46f);
            Vector3 center = t.TransformPoint(new Vector3(_local.center.x, _local.min.y + fy + half.y, _local.center.z));
            int n = Physics.OverlapBoxNonAlloc(center, half, _overlap, t.rotation, _blockMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = _overlap[i];
                if (c == null || c.transform.IsChildOf(t)) continue;
                reason = c.GetComponentInParent<Character>() != null ? "Someone is in the way" : "Something is in the way";
                return false;
            }

            // Corners must sit within a sane height band of the aim point, otherwise the hull would
            // float or dive on one side just because the ground is uneven.
            float baseY = hit.point.y;
            // The bits of i pick the corner: 0 is min x and min z, 1 is max x, 2 is max z, and 3
            // is both maxima.
            for (int i = 0; i < 4; i++)
            {
                Vector3 corner = new Vector3(
                    (i & 1) == 0 ? _local.min.x : _local.max.x, 0f,
                    (i & 2) == 0 ? _local.min.z : _local.max.z);
                Vector3 world = t.TransformPoint(corner.x, _local.min.y, corner.z);
                // Each ray starts 30 m above the corner and reaches 30 m below it. A corner with
                // nothing beneath it is skipped rather than failed.
                if (!Physics.Raycast(world + Vector3.up * 30f, Vector3.down, out RaycastHit gh, 60f,
                        _aimMask, QueryTriggerInteraction.Ignore)) continue;
                float d = gh.point.y - baseY;
                // The ground may rise at most 1.2 m above the aim point or fall at most 3 m below
                // it.
                if (d > 1.2f) { reason = "Ground is uneven"; return false; }
                if (d < -3f) { reason = "Ground is uneven"; return false; }
            }

            return true;
        }

        private GUIStyle _hintStyle;

        private void OnGUI()
        {
            if (_def == null) return;
            if (_hintStyle == null)
                _hintStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true
                };

            string status = _valid ? "<color=#5dff73>READY</color>" : "<color=#ff5a52>" + (string.IsNullOrEmpty(_reason) ? "BLOCKED" : _reason.ToUpperInvariant()) + "</color>";
            string line = $"{_def.DisplayName} — {status}\n<color=#dddddd>[LMB] Spawn   [Wheel] Rotate (Shift = fine)   [RMB / Esc] Cancel</color>";

            float w = 620f;
            Rect r = new Rect((Screen.width - w) * 0.5f, Screen.height * 0.78f, w, 52f);
            Color prev = GUI.color;
            // whiteTexture drawn under a 55% black GUI.color gives the backdrop, and the previous
            // colour is restored before the label is drawn.
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
            GUI.Label(r, line, _hintStyle);
        }
    }

    /// <summary>
    /// While placement is active the mouse wheel rotates the ghost, so it must not also cycle the
    /// wrench tool or any other hotbar binding for that frame.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    internal static class VehiclePlacementScrollPatch
    {
        private static void Postfix(ref float __result)
        {
            if (VehiclePlacement.IsActive && !VehiclePlacement.ReadingScroll) __result = 0f;
        }
    }
}
