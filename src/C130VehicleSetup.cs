/*
 * Turns a cloned aircraft model into a drivable vehicle by resizing it, giving it wheel and hull
 * colliders, finding seat positions and placing it on the ground. ApplySpawnScale runs first and
 * folds the model's authored scale, recentres it on its belly and stretches the fuselage to
 * C130Config.TargetLength. SetupWheelColliders then cuts the combined gear mesh into named pieces
 * and hangs one WheelCollider under each gear hub. ApplyBodyColliders needs those wheels to work
 * out the cargo deck height, and it skips the cut gear pieces when it adds mesh colliders.
 * SnapToGround comes last and lifts the root so the wheel that needs the most lift rests on
 * sampled ground. Most measurements come from world-space renderer bounds, so transform changes
 * are followed by Physics.SyncTransforms before physics is queried again.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HmmwvMod
{
    /// <summary>
    /// C-130H Hercules — gear split, colliders, seat.
    /// </summary>
    internal static class C130VehicleSetup
    {
        /// <summary>
        /// Prepares the visual before it is attached. The scale is folded first, then the model is
        /// recentred, stretched to the target length and recentred again, because the fit rescales
        /// the whole visual about its pivot and the belly and bounds centre must be measured again
        /// from the new size. The lamp strip runs last so that stray car lights do not survive the
        /// clone.
        /// </summary>
        internal static void ApplySpawnScale(GameObject visual)
        {
            if (visual == null) return;
            FlattenAuthoredScale(visual.transform);
            RecenterOnAabb(visual.transform);
            FitFuselageLength(visual.transform);
            RecenterOnAabb(visual.transform);
            StripCarLampLeftovers(visual.transform);
            // Pushes the changed transforms into the physics scene, so that any collider or
            // raycast work that follows sees the resized model.
            Physics.SyncTransforms();
            Plugin.Log.LogInfo($"C-130 AABB={Encapsulate(visual.transform).size}");
        }

        /// <summary>
        /// Runs after the visual has been parented to the vehicle. It clears any local rotation
        /// left from before the attach, so the model lines up with the vehicle root. It then rolls
        /// the model in 90° steps if its span ended up vertical.
        /// </summary>
        internal static void FinalizeAfterAttach(GameObject visual)
        {
            if (visual == null) return;
            Transform vt = visual.transform;
            vt.localRotation = Quaternion.identity;
            Physics.SyncTransforms();
            EnsureWingsHorizontal(vt);
            Plugin.Log.LogInfo($"C-130 sit AABB={Encapsulate(vt).size} localEuler={vt.localEulerAngles}");
        }

        /// <summary>
        /// Strip albedo maps from every material without an authored texture and repaint it:
        /// amber for Material.001 / amber, black hull otherwise.
        /// </summary>
        internal static void SanitizePaint(GameObject root)
        {
            if (root == null) return;
            Color hullAmber = new Color(0.76f, 0.51f, 0.02f);
            Color hullBlack = new Color(0.045f, 0.045f, 0.05f);
            int stripped = 0;
            // Passing true includes renderers on inactive children, so hidden parts are repainted
            // too.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Particle, trail and line renderers are left alone, so effects keep their own
                // materials.
                if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                // Reading Renderer.materials gives per-renderer material instances in a copied
                // array. Edits therefore affect only this renderer, and they only stick once the
                // array is assigned back below.
                Material[] mats = r.materials;
                if (mats == null || mats.Length == 0) continue;
                bool touched = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material mat = mats[i];
                    if (mat == null) continue;
                    string n = MaterialShaderFixer.NormalizeMatName(mat.name);
                    // Cockpit, glass, window, mirror and prop materials keep both their texture
                    // and their colour.
                    if (KeepAuthoredTexture(n)) continue;
                    ClearAlbedoMaps(mat);
                    bool isAmber = n == "amber";
                    // Worked example: a name containing "material.001", or one that is exactly
                    // "amber", is painted amber. A name such as "hull_main" is painted near-black.
                    // Both colours have their alpha forced to 1 in SetMatColor.
                    if (n.Contains("material.001") || isAmber)
                        SetMatColor(mat, hullAmber);
                    else
                        SetMatColor(mat, hullBlack);
                    MaterialShaderFixer.ForceOpaque(mat);
                    touched = true;
                    stripped++;
                }
                // The array is written back only when at least one slot changed, so renderers with
                // only kept materials are not reassigned.
                if (touched)
                    r.materials = mats;
            }
            if (stripped > 0)
                Plugin.Log.LogInfo($"C-130 paint sanitize stripped={stripped} (black hull + amber Material.001)");
        }

        /// <summary>
        /// The matching is case-sensitive, so it relies on the name passed in having the same
        /// lowercase form as these literals. An empty or null name keeps no texture, which means it
        /// gets repainted.
        /// </summary>
        private static bool KeepAuthoredTexture(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            if (n.StartsWith("prop")) return true;
            return n.Contains("cockpit") || n.Contains("glass") || n.Contains("window")
                || n.Contains("windshield") || n.Contains("mirror") || n.Contains("steklo");
        }

        /// <summary>
        /// Clears every common albedo slot name that the material's shader has. Each set is wrapped
        /// in its own try, so a failure on one property does not stop the remaining slots or
        /// mainTexture from being cleared.
        /// </summary>
        private static void ClearAlbedoMaps(Material mat)
        {
            if (mat == null) return;
            string[] props = { "_MainTex", "_BaseMap", "_BaseColorMap", "_Albedo",
                "baseColorTexture", "diffuseTexture" };
            foreach (string p in props)
            {
                try { if (mat.HasProperty(p)) mat.SetTexture(p, null); } catch { }
            }
            try { mat.mainTexture = null; } catch { }
        }

        /// <summary>
        /// Alpha is forced to 1 so the repaint is fully opaque. Both _Color and _BaseColor are set
        /// when they exist, so shaders that use either name pick up the colour.
        /// </summary>
        private static void SetMatColor(Material mat, Color c)
        {
            if (mat == null) return;
            c.a = 1f;
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", c);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
        }

        /// <summary>Roll 90° about the fuselage axis until the wing span lies horizontal.</summary>
        private static void EnsureWingsHorizontal(Transform visual)
        {
            if (visual == null) return;
            // At most four 90° rolls are made, which covers a full turn, so the loop cannot spin
            // forever. Worked example: an AABB of 40 wide by 12 tall passes at once (40 ≥ 11.04).
            // An AABB of 12 wide by 40 tall rolls once and is then measured again.
            for (int guard = 0; guard < 4; guard++)
            {
                Bounds bb = Encapsulate(visual);
                if (bb.size.x >= bb.size.y * 0.92f) break;
                // The roll is about the visual's own forward axis in world space, so the nose
                // direction is kept while the span swings through 90°.
                visual.Rotate(visual.forward, 90f, Space.World);
                Physics.SyncTransforms();
                Plugin.Log.LogInfo($"C-130 sit: roll 90 (span was vertical, AABB={bb.size})");
            }
        }

        /// <summary>
        /// Returns the colliders, the hub transforms they follow, a front flag per collider and the
        /// shared radius. The three arrays are index-aligned. Named cut gear pieces are preferred,
        /// then detected wheel renderers, then three placeholder hubs.
        /// </summary>
        internal static (WheelCollider[], Transform[], bool[], float) SetupWheelColliders(Transform root, Transform visualRoot)
        {
            // The cut must happen before the named lookups below, because the split is what
            // creates the c130_gear_* objects.
            SplitLandingGear(visualRoot);
            List<Transform> hubs = new List<Transform>();
            List<bool> frontFlags = new List<bool>();
            Transform nose = FindNamedModel(visualRoot, "c130_gear_nose");
            Transform mainL = FindNamedModel(visualRoot, "c130_gear_main_l");
            Transform mainR = FindNamedModel(visualRoot, "c130_gear_main_r");
            if (nose != null && mainL != null && mainR != null)
            {
                hubs.Add(nose); frontFlags.Add(true);
                hubs.Add(mainL); frontFlags.Add(false);
                hubs.Add(mainR); frontFlags.Add(false);
            }
            else
            {
                DetectGearHubs(visualRoot, hubs, frontFlags);
                // A detected hub count outside 3..5 is treated as unreliable. For example, two
                // hubs or six hubs both fall back to the three placeholder positions.
                if (hubs.Count < 3 || hubs.Count > 5)
                {
                    hubs.Clear();
                    frontFlags.Clear();
                    SpawnFallbackHubs(root, visualRoot, hubs, frontFlags);
                }
            }
            // Each wheel rests relative to the compact belly bottom rather than the lowest
            // renderer, so low-hanging props or wings do not set the gear height.
            float bellyWorldY = CompactBellyWorldY(visualRoot);
            float radius = C130Config.GearRadius;
            List<WheelCollider> cols = new List<WheelCollider>();
            List<Transform> controlHubs = new List<Transform>();
            List<bool> controlFront = new List<bool>();
            for (int i = 0; i < hubs.Count; i++)
            {
                Transform hub = hubs[i];
                if (hub == null) continue;
                // A front flag list shorter than the hub list counts the missing entries as main
                // gear.
                bool front = i < frontFlags.Count && frontFlags[i];
                GameObject gco = new GameObject("WC_c130_" + i);
                gco.transform.SetParent(root, false);
                Vector3 c = RendererCenter(hub);
                // Worked example: with a belly at world Y 2.0, a BellyClearance of 0.5 and a
                // radius of 0.6, the rest point is Y 1.5. The collider's transform then sits at
                // 1.5 + 0.64 = 2.14, provided the root is unrotated and unscaled, because the lift
                // on the next lines is applied in root-local units.
                Vector3 rest = new Vector3(c.x, bellyWorldY - C130Config.BellyClearance, c.z);
                Vector3 local = root.InverseTransformPoint(rest);
                local.y += radius + 0.04f;
                gco.transform.localPosition = local;
                gco.transform.localRotation = Quaternion.identity;
                WheelCollider wc = gco.AddComponent<WheelCollider>();
                wc.radius = radius;
                wc.suspensionDistance = C130Config.WheelSuspensionDistance;
                // The nose gear uses fixed mass and spring values, while the main gear reads
                // theirs from C130Config.
                wc.mass = front ? 103.5f : C130Config.WheelMass;
                // JointSpring and WheelFrictionCurve are structs, so each is copied, edited and
                // assigned back. Editing the copy alone would change nothing on the collider.
                JointSpring sp = wc.suspensionSpring;
                sp.spring = front ? 162400f : C130Config.WheelSpring;
                sp.damper = C130Config.WheelDamper;
                sp.targetPosition = C130Config.WheelSpringTarget;
                wc.suspensionSpring = sp;
                WheelFrictionCurve fwd = wc.forwardFriction;
                fwd.extremumSlip = 0.40f; fwd.extremumValue = 1.25f;
                fwd.asymptoteSlip = 0.85f; fwd.asymptoteValue = 0.95f;
                fwd.stiffness = 2.2f;
                wc.forwardFriction = fwd;
                WheelFrictionCurve side = wc.sidewaysFriction;
                side.extremumSlip = 0.28f; side.extremumValue = 1.2f;
                side.asymptoteSlip = 0.55f; side.asymptoteValue = 0.95f;
                side.stiffness = 1.85f;
                wc.sidewaysFriction = side;
                cols.Add(wc);
                // Hubs are only recorded next to a created collider, so a null hub skipped above
                // cannot shift the index alignment of the returned arrays.
                controlHubs.Add(hub);
                controlFront.Add(front);
            }
            Plugin.Log.LogInfo($"C-130 gear n={cols.Count} radius={radius:F2} bellyClear={C130Config.BellyClearance:F2}");
            return (cols.ToArray(), controlHubs.ToArray(), controlFront.ToArray(), radius);
        }

        /// <summary>Disable the car body boxes; give the hull per-mesh colliders plus a cargo floor and aft door box.</summary>
        internal static void ApplyBodyColliders(
            Transform root,
            BoxCollider body,
            BoxCollider hood,
            BoxCollider trunk,
            WheelCollider[] wheels,
            Transform visualRoot)
        {
            // The inherited car boxes are disabled and shrunk rather than removed, so the callers
            // still hold valid references to them.
            if (body != null) { body.enabled = false; body.size = Vector3.one * 0.05f; }
            if (hood != null) { hood.enabled = false; hood.size = Vector3.one * 0.05f; }
            if (trunk != null) { trunk.enabled = false; trunk.size = Vector3.one * 0.05f; }
            // Boxes from an earlier call are removed so that calling this again rebuilds the floor
            // and door instead of stacking duplicates.
            DestroyNamed(root, "c130_wing", "c130_vtail", "c130_htail",
                "c130_cargo_floor", "c130_wall_l", "c130_wall_r", "c130_roof",
                "c130_bulkhead", "c130_aft_door");
            int meshCount = 0;
            int skippedMesh = 0;
            MeshFilter[] filters = visualRoot != null ? visualRoot.GetComponentsInChildren<MeshFilter>(true) : null;
            if (filters != null)
            {
                for (int mi = 0; mi < filters.Length; mi++)
                {
                    MeshFilter mf = filters[mi];
                    if (mf == null || mf.sharedMesh == null)
                    {
                        skippedMesh++;
                        continue;
                    }
                    // Meshes that are too small, or that are props, hinges or split gear, are
                    // counted as skipped, so the log shows how many renderers got no collider.
                    if (!ShouldMeshCollide(mf))
                    {
                        skippedMesh++;
                        continue;
                    }
                    // An existing MeshCollider is reused, so repeated calls do not pile up
                    // colliders on one mesh.
                    MeshCollider mc = mf.GetComponent<MeshCollider>();
                    if (mc == null)
                        mc = mf.gameObject.AddComponent<MeshCollider>();
                    mc.sharedMesh = mf.sharedMesh;
                    // Convex is set because Unity does not allow non-convex mesh colliders on a
                    // non-kinematic Rigidbody.
                    mc.convex = true;
                    mc.enabled = true;
                    meshCount++;
                }
            }
            Bounds visBounds = Encapsulate(visualRoot);
            // The world AABB corners are converted into root space, so the Z values below run
            // along the vehicle's length.
            Vector3 minL = root.InverseTransformPoint(visBounds.min);
            Vector3 maxL = root.InverseTransformPoint(visBounds.max);
            float hullCenterX = (minL.x + maxL.x) * 0.5f;
            float wheelY = WheelContactLocalY(root, wheels, minL.y);
            float cargoDeckY = EstimateCargoDeckLocalY(root, visualRoot, wheelY);
            // Worked example: with a hull spanning local Z -20..20, the aft end of the hold starts
            // at -16 (10% in from the tail). The forward stop sits at 12.8 (18% back from the
            // nose).
            float aftZ = minL.z + (maxL.z - minL.z) * 0.1f;
            float stopZ = maxL.z - (maxL.z - minL.z) * 0.18f;
            // When a ramp body is found, its forward lip replaces the 10% estimate as the aft edge
            // of the hold.
            if (TryRampLocalZ(root, visualRoot, out _, out float rampLipZ))
                aftZ = rampLipZ;
            // Continuing the example, the hold centre is (12.8 + -16) / 2 = -1.6. The floor is
            // then max(6, 28.8) = 28.8 long, and 6 is the shortest floor allowed.
            float cargoCenterZ = (stopZ + aftZ) * 0.5f;
            // The cargo hold marker is reused when it exists, so its position is simply updated on
            // each call.
            Transform cargo = root.Find("c130_cargo_hold");
            if (cargo == null)
            {
                cargo = new GameObject("c130_cargo_hold").transform;
                cargo.SetParent(root, false);
            }
            cargo.localPosition = new Vector3(hullCenterX, cargoDeckY, cargoCenterZ);
            cargo.localRotation = Quaternion.identity;
            float fuselageW = EstimateFuselageWidth(visualRoot, visBounds);
            // The floor box is centred 0.11 below the deck height and is 85% of the estimated
            // fuselage width, so its top sits near the deck when the floor is thin.
            AddBox(root, "c130_cargo_floor", new Vector3(hullCenterX, cargoDeckY - 0.11f, cargoCenterZ), new Vector3(fuselageW * 0.85f, C130Config.CargoFloorThickness, Mathf.Max(6f, stopZ - aftZ)));
            // The aft door box rises 2.4 from the deck. It sits 0.15 inside the aft edge, is 0.2
            // thick and is 80% of the fuselage width.
            AddBox(root, "c130_aft_door", new Vector3(hullCenterX, cargoDeckY + 1.2f, aftZ + 0.15f), new Vector3(fuselageW * 0.8f, 2.4f, 0.2f));
            // Hull boxes and mesh colliders are set to ignore the wheel colliders, so the wheels
            // do not collide with the aircraft's own body.
            IgnoreAgainstWheels(root, wheels);
            IgnoreMeshCollidersAgainstWheels(visualRoot, wheels);
            Plugin.Log.LogInfo($"C-130 colliders 1:1 mesh={meshCount} skipped={skippedMesh} fuseW={fuselageW:F1}");
        }

        /// <summary>One convex MeshCollider per hull piece; props, gear, hinges and tiny meshes are skipped.</summary>
        private static bool ShouldMeshCollide(MeshFilter mf)
        {
            string n = mf.gameObject != null ? mf.gameObject.name : null;
            if (string.IsNullOrEmpty(n)) return false;
            if (IsPropName(n)) return false;
            string nl = n.ToLowerInvariant();
            // The split gear pieces are left without colliders here, so the gear only touches the
            // ground through the WheelColliders.
            if (nl.StartsWith("c130_gear_")) return false;  // split gear → WheelColliders only
            if (nl.Contains("_hinge")) return false;
            Mesh m = mf.sharedMesh;
            // Meshes with fewer than 24 vertices are dropped. A plain 24-vertex box with split
            // faces still qualifies.
            if (m.vertexCount < 24) return false;
            Vector3 sz = m.bounds.size;
            // The volume is taken from the mesh's local bounds. For example, a 0.09-unit cube
            // (volume 0.000729) is dropped.
            if (sz.x * sz.y * sz.z < 0.0008f) return false;  // microscopic
            return true;
        }

        /// <summary>
        /// root.Find with a plain name looks only at direct children, so only top-level boxes made
        /// by this class are matched.
        /// </summary>
        private static void DestroyNamed(Transform root, params string[] names)
        {
            if (root == null || names == null) return;
            for (int i = 0; i < names.Length; i++)
            {
                Transform t = root.Find(names[i]);
                if (t != null)
                {
                    // The object is unparented before Destroy because Destroy is deferred to the
                    // end of the frame. Without this, AddBox would still find the dying child by
                    // name and reuse it.
                    t.SetParent(null, false);
                    Object.Destroy(t.gameObject);
                }
            }
        }

        private static void IgnoreMeshCollidersAgainstWheels(Transform visual, WheelCollider[] wheels)
        {
            if (visual == null || wheels == null) return;
            MeshCollider[] mcs = visual.GetComponentsInChildren<MeshCollider>(true);
            for (int i = 0; i < mcs.Length; i++)
                IgnoreAgainstWheels(mcs[i], wheels);
        }

        /// <summary>
        /// Worked example: for a 40 × 12 × 40 hull, the box centre is moved 12.8 along the
        /// flattened root forward and 0.96 up. Its size is 7.2 × 2.64 × 8.8.
        /// </summary>
        internal static Bounds GetCabinWorldBounds(Transform root, WheelCollider[] wheels, Transform visualRoot)
        {
            Bounds full = Encapsulate(visualRoot);
            Vector3 fwd = Vector3.ProjectOnPlane(root.forward, Vector3.up).normalized;
            Vector3 center = full.center + fwd * (full.size.z * 0.32f) + Vector3.up * (full.size.y * 0.08f);
            Vector3 size = new Vector3(full.size.x * 0.18f, full.size.y * 0.22f, full.size.z * 0.22f);
            return new Bounds(center, size);
        }

        /// <summary>
        /// Gives a root-local centre of mass on the centre line (X = 0), with height and fore-aft
        /// offset taken from C130Config.
        /// </summary>
        internal static Vector3 ComputeCenterOfMass(Transform root, WheelCollider[] wheels)
        {
            return new Vector3(0f, C130Config.CenterOfMassY, C130Config.CenterOfMassZ);
        }

        internal static void SnapToGround(Transform root, WheelCollider[] wheels, Transform visualRoot, Transform[] hubs)
        {
            if (root == null) return;
            // Pitch and roll are cleared and only yaw is kept, so the wheel heights below are
            // measured with the vehicle level.
            float yaw = root.eulerAngles.y;
            root.rotation = Quaternion.Euler(0f, yaw, 0f);
            Physics.SyncTransforms();
            // b becomes the lowest wheel bottom in world Y. float.MaxValue marks that no wheel was
            // found.
            float b = float.MaxValue;
            if (wheels != null)
                for (int i = 0; i < wheels.Length; i++)
                {
                    WheelCollider w = wheels[i];
                    if (w == null) continue;
                    float wb = w.transform.position.y - w.radius;
                    if (wb < b) b = wb;
                }
            // When there are no wheels, the belly height stands in for the contact point, and the
            // full visual bounds are the last resort.
            if (b > 100000000f)
            {
                Bounds visBounds = Encapsulate(visualRoot);
                b = CompactBellyWorldY(visualRoot);
                if (b > 100000000f) b = visBounds.min.y;
            }
            // Every collider on the vehicle is switched off while sampling, so the downward rays
            // hit the ground and not the aircraft itself. The previous enabled states are restored
            // right after.
            Collider[] all = root.GetComponentsInChildren<Collider>(true);
            bool[] enabledWas = new bool[all.Length];
            for (int d = 0; d < all.Length; d++)
            {
                enabledWas[d] = all[d] != null && all[d].enabled;
                if (all[d] != null) all[d].enabled = false;
            }
            // g starts as the ground under the root, or as the root's own Y when that ray finds
            // nothing. It is then raised to the highest ground found under any wheel.
            bool grounded = TrySampleTerrain(root.position, out float g);
            float[] wheelG = null;
            if (wheels != null)
            {
                wheelG = new float[wheels.Length];
                for (int w = 0; w < wheels.Length; w++)
                {
                    wheelG[w] = float.NaN;
                    WheelCollider wc = wheels[w];
                    if (wc == null) continue;
                    if (!TrySampleTerrain(wc.transform.position, out float gw))
                        continue;
                    grounded = true;
                    wheelG[w] = gw;
                    if (gw > g) g = gw;
                }
            }
            for (int d = 0; d < all.Length; d++)
            {
                if (all[d] != null)
                    all[d].enabled = enabledWas[d];
            }
            // When no ray hit anything, the position is left unchanged.
            if (!grounded) return;
            float dy = float.MinValue;
            if (wheels != null)
            {
                for (int i = 0; i < wheels.Length; i++)
                {
                    WheelCollider w = wheels[i];
                    if (w == null) continue;
                    // Each wheel is compared against its own ground sample where one exists, and
                    // against the shared highest ground g where it does not.
                    float gRef = wheelG != null && i < wheelG.Length && !float.IsNaN(wheelG[i])
                        ? wheelG[i] : g;
                    float wb = w.transform.position.y - w.radius;
                    float delta = gRef - wb + C130Config.SpawnGroundOffset;
                    // The largest lift wins, so no wheel ends below its ground. Worked example:
                    // with an offset of 0.1, a wheel bottom at 10.0 over ground at 10.3 needs 0.4,
                    // and one over ground at 9.8 needs -0.1. The lift is 0.4 and the second wheel
                    // hovers 0.5 above its ground.
                    if (delta > dy) dy = delta;
                }
            }
            // Only reached when there are no wheels, because dy still holds float.MinValue then.
            // The belly or bounds bottom b is matched to the ground instead.
            if (dy < -10000000f)
                dy = g - b + C130Config.SpawnGroundOffset;
            root.position += Vector3.up * dy;
            root.rotation = Quaternion.Euler(0f, root.eulerAngles.y, 0f);
            Physics.SyncTransforms();
            Rigidbody rb = root.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // The Rigidbody is moved with the transform, its velocities are cleared and it is
                // made kinematic. Nothing in this class clears isKinematic again.
                rb.position = root.position;
                rb.rotation = root.rotation;
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.isKinematic = true;
            }
            Plugin.Log.LogInfo($"C-130 SnapToGround lift={dy:F2} ground={g:F2} wcBottom={b:F2}");
        }

        /// <summary>Ground hit under the point: heightmap preferred, vegetation ignored.</summary>
        private static bool TrySampleTerrain(Vector3 origin, out float groundY)
        {
            // groundY defaults to the origin height, so callers get a defined value even when the
            // method returns false.
            groundY = origin.y;
            // The ray starts 80 above the point and is 220 long, so it covers from 80 above to 140
            // below. It tests all layers and ignores triggers.
            RaycastHit[] hits = Physics.RaycastAll(origin + Vector3.up * 80f, Vector3.down,
                220f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.NaN;
            float bestAny = float.MaxValue;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider == null) continue;
                if (IsVegetationCollider(h.collider)) continue;
                // A collider whose object or scene-root object carries a Heightmap counts as
                // terrain. The lowest terrain hit is kept and takes priority over any other
                // surface.
                if (h.collider.GetComponent<Heightmap>() != null
                    || h.collider.transform.root.GetComponent<Heightmap>() != null)
                {
                    if (float.IsNaN(best) || h.point.y < best)
                        best = h.point.y;
                    continue;
                }
                if (h.point.y < bestAny)
                    bestAny = h.point.y;
            }
            if (!float.IsNaN(best))
            {
                groundY = best;
                return true;
            }
            // With no terrain hit, the lowest non-vegetation hit of any other kind is used. False
            // is returned only when every hit was vegetation or there were none.
            if (bestAny < 100000000f)
            {
                groundY = bestAny;
                return true;
            }
            return false;
        }

        private static bool IsVegetationCollider(Collider col)
        {
            if (col == null) return false;
            // Colliders are first matched by lowercase substrings of their own name.
            string n = col.name.ToLowerInvariant();
            if (n.Contains("tree") || n.Contains("bush") || n.Contains("beech")
                || n.Contains("fir") || n.Contains("pine") || n.Contains("oak")
                || n.Contains("birch") || n.Contains("stubbe") || n.Contains("log")
                || n.Contains("vegvisir") || n.Contains("dandelion") || n.Contains("raspberry"))
                return true;
            // After that, the collider and each of its ancestors are checked for a component whose
            // type name is TreeBase.
            Transform tr = col.transform;
            while (tr != null)
            {
                if (tr.GetComponent("TreeBase") != null) return true;
                tr = tr.parent;
            }
            return false;
        }

        /// <summary>Remove cloned car head/tail/turn lamps.</summary>
        internal static void StripCarLampLeftovers(Transform visual)
        {
            if (visual == null) return;
            // Light components are removed first, so lamps are gone even on objects whose names do
            // not match the list below.
            Light[] lights = visual.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] != null)
                    UnityEngine.Object.DestroyImmediate(lights[i]);
            }
            Transform[] all = visual.GetComponentsInChildren<Transform>(true);
            // The loop walks backwards because parents come before their children in the array.
            // Children are therefore handled before any ancestor is destroyed, and destroyed
            // entries compare equal to null and are skipped.
            for (int i = all.Length - 1; i >= 0; i--)
            {
                Transform t = all[i];
                if (t == null || t == visual) continue;
                string n = t.name.ToLowerInvariant();
                // Matching is on the lowercase name. "lamp_fl" and "lamp_fr" must match exactly,
                // while "turn_" only needs to start the name.
                if (n.Contains("headlight") || n.Contains("headlamp")
                    || n.Contains("taillight") || n.Contains("tail_light")
                    || n == "lamp_fl" || n == "lamp_fr" || n.StartsWith("turn_")
                    || n.Contains("turn_front"))
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
            }
        }

        /// <summary>Lowest compact fuselage mesh Y (props excluded).</summary>
        internal static float CompactBellyWorldY(Transform visual)
        {
            // A null visual gives 0, which callers use as a world height.
            if (visual == null) return 0f;
            Bounds body = Encapsulate(visual);
            return LowestCompactMeshY(visual, body);
        }

        /// <summary>Driver and copilot seats side by side at the cockpit.</summary>
        internal static bool TryGetSeatLocals(Transform vehicleRoot, Transform visual, out Vector3[] locals)
        {
            locals = null;
            if (vehicleRoot == null || visual == null) return false;
            Bounds body = Encapsulate(visual);
            // Forward is flattened onto the horizontal plane, falling back to the raw forward when
            // the root points straight up or down, so the seats stay level beside each other.
            Vector3 fwd = Vector3.ProjectOnPlane(vehicleRoot.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.0001f) fwd = vehicleRoot.forward;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
            Vector3 cockpit = FindCockpitCenter(visual, body, fwd);
            // The seat height is at least 1.6 above the hull bottom. If the configured fraction of
            // the hull height is smaller, 1.6 is used.
            float seatY = body.min.y + Mathf.Max(1.6f, body.size.y * C130Config.SeatHeightFromBottom);
            // The vertical term swaps the cockpit centre's height for seatY + 0.35, so both seats
            // share one height. The driver sits to the left of the flattened forward (-right) and
            // the copilot to the right.
            Vector3 driver = cockpit + (-right) * C130Config.SeatSideOffset + Vector3.up * (seatY - cockpit.y + 0.35f);
            Vector3 copilot = cockpit + right * C130Config.SeatSideOffset + Vector3.up * (seatY - cockpit.y + 0.35f);
            locals = new[] { vehicleRoot.InverseTransformPoint(driver), vehicleRoot.InverseTransformPoint(copilot) };
            return true;
        }

        /// <summary>
        /// Transforms whose names look like propellers win outright. Only when there are none is
        /// the geometric guess (flat, roughly round pieces above the belly) used. In both cases,
        /// nested duplicates are reduced to their topmost listed ancestor.
        /// </summary>
        internal static Transform[] FindPropTransforms(Transform visual)
        {
            List<Transform> namePath = new List<Transform>();
            List<Transform> cluster = new List<Transform>();
            if (visual == null) return namePath.ToArray();
            Transform[] all = visual.GetComponentsInChildren<Transform>(true);
            Bounds body = Encapsulate(visual);
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                if (t == null) continue;
                if (IsPropName(t.name))
                {
                    if (!namePath.Contains(t)) namePath.Add(t);
                    continue;
                }
                Renderer rend = t.GetComponent<Renderer>();
                if (rend != null && LooksLikeProp(rend.bounds, body) && !cluster.Contains(t))
                    cluster.Add(t);
            }
            DropNestedDuplicates(namePath, visual);
            if (namePath.Count > 0) return namePath.ToArray();
            DropNestedDuplicates(cluster, visual);
            return cluster.ToArray();
        }

        private static void DropNestedDuplicates(List<Transform> list, Transform visual)
        {
            // The loop runs backwards so RemoveAt does not skip entries. An entry is dropped when
            // any ancestor below visual is also in the list, so a propeller group and its blades
            // give only the group.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Transform parent = list[i] != null ? list[i].parent : null;
                bool nested = false;
                while (parent != null && parent != visual)
                {
                    if (list.Contains(parent)) { nested = true; break; }
                    parent = parent.parent;
                }
                if (nested) list.RemoveAt(i);
            }
        }

        /// <summary>Floor skin panes that go with the model_16 ramp body.</summary>
        internal static readonly string[] RampFloorSkinNames = { "model_27" };

        /// <summary>
        /// Returns the ramp body as rampA and the first floor skin, if there is one, as rampB.
        /// </summary>
        internal static bool TryFindRampMeshes(Transform visual, out Transform rampA, out Transform rampB)
        {
            if (TryFindRampAssembly(visual, out rampA, out Transform[] skins, out Transform _))
            {
                rampB = skins != null && skins.Length > 0 ? skins[0] : null;
                return true;
            }
            rampB = null;
            return false;
        }

        /// <summary>Ramp body (model_16) and its floor skins; no upper petal.</summary>
        internal static bool TryFindRampAssembly(
            Transform visual, out Transform body, out Transform[] floorSkins, out Transform upperPetal)
        {
            body = FindNamedModel(visual, "model_16");
            // The upper petal output is always null here.
            upperPetal = null;
            List<Transform> skins = new List<Transform>(2);
            Bounds bb = default(Bounds);
            bool haveBodyBb = body != null;
            if (haveBodyBb) bb = RendererBounds(body);
            for (int i = 0; i < RampFloorSkinNames.Length; i++)
            {
                Transform t = FindNamedModel(visual, RampFloorSkinNames[i]);
                if (t == null || t == body) continue;
                // Floor skins are only checked for plausible size and position when a ramp body
                // exists to compare against.
                if (haveBodyBb && !IsPlausibleRampFloorSkin(bb, t))
                {
                    Plugin.Log.LogInfo("C-130 ramp: skip " + t.name + " as floor skin (size/pos)");
                    continue;
                }
                skins.Add(t);
            }
            // Without model_16, the first floor skin is promoted to be the ramp body, so the
            // method can still succeed with only skins.
            if (body == null && skins.Count > 0)
            {
                body = skins[0];
                skins.RemoveAt(0);
            }
            floorSkins = skins.Count > 0 ? skins.ToArray() : Array.Empty<Transform>();
            return body != null;
        }

        /// <summary>
        /// A skin is rejected when it is more than 1.35× the body's depth or 1.6× its height, or
        /// when it lies too far away. Worked example: a body of 4 × 1 × 6 has a diagonal of about
        /// 7.28, so a skin centre 8.0 or more away is rejected.
        /// </summary>
        private static bool IsPlausibleRampFloorSkin(Bounds bodyBb, Transform skin)
        {
            Bounds hb = RendererBounds(skin);
            if (hb.size.z > bodyBb.size.z * 1.35f) return false;
            if (hb.size.y > bodyBb.size.y * 1.6f) return false;
            if (Vector3.Distance(bodyBb.center, hb.center) >= Mathf.Max(4f, bodyBb.size.magnitude * 1.1f))
                return false;
            return true;
        }

        /// <summary>Cut the gear and nose hatch meshes; model_10 stays whole.</summary>
        internal static void SplitLandingGear(Transform visual)
        {
            if (visual == null) return;
            // Each cut has its own try, so a failed wheel cut still lets the nose hatch cut run,
            // and neither failure reaches the caller.
            try { SplitWheelMesh(visual); }
            catch (Exception ex) { Plugin.Log.LogWarning("C-130 model_11 cut: " + ex.Message); }
            try { SplitNoseHatch(visual); }
            catch (Exception ex) { Plugin.Log.LogWarning("C-130 model_3 hatch: " + ex.Message); }
            Plugin.Log.LogInfo("C-130 model_10 left whole (no bay-flap cut)");
        }

        private static void SplitWheelMesh(Transform visual)
        {
            Transform t = FindNamedModel(visual, "model_11");
            if (t == null) return;
            MeshFilter mf = t.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null)
            {
                Plugin.Log.LogWarning("C-130 model_11 has no mesh to split");
                return;
            }
            // Mesh vertices can only be read from script when the mesh is readable, so the cut is
            // skipped instead of failing.
            if (!mf.sharedMesh.isReadable)
            {
                Plugin.Log.LogWarning("C-130 model_11 not readable — rebuild FBX with Read/Write");
                return;
            }
            // The lambda labels each vertex in the mesh's local space. Labels 1, 2 and 3 pair in
            // order with the three names, and the pieces are read back as parts[0..2]. Worked
            // example: (0.1, 0, 0.2) is not past Z 0.6 and lies between ±0.18, so it goes to the
            // nose piece. (0.3, 0, 0.2) goes to the right main gear.
            GameObject[] parts = C130MeshSplit.Partition(mf, v =>
            {
                bool nose = v.z > 0.6f;
                if (nose) return 1;
                if (v.x < -0.18f) return 2;
                if (v.x > 0.18f) return 3;
                // Only X exactly ±0.18 reaches the side test here; any other X between them is
                // labelled nose.
                return Mathf.Abs(v.x) < 0.18f ? 1 : (v.x < 0f ? 2 : 3);
            }, new[] { "c130_gear_nose", "c130_gear_main_l", "c130_gear_main_r" }, false);
            if (parts == null)
            {
                Plugin.Log.LogWarning("C-130 model_11 split failed — leaving combined gear mesh");
                return;
            }
            // Each gear piece's pivot is moved to the centre of its mesh bounds, so the piece can
            // be moved or rotated about its own middle.
            RecenterNamed(parts, 0, nose: false);
            RecenterNamed(parts, 1, nose: false);
            RecenterNamed(parts, 2, nose: false);
            int n = 0;
            for (int h = 0; h < parts.Length; h++)
                if (parts[h] != null) n++;
            Plugin.Log.LogInfo($"C-130 cut model_11 → nose/mainL/mainR pieces={n}");
        }

        private static void SplitNoseHatch(Transform visual)
        {
            Transform t = FindNamedModel(visual, "model_3");
            if (t == null) return;
            MeshFilter mf = t.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null)
            {
                Plugin.Log.LogWarning("C-130 model_3 has no mesh for nose hatch");
                return;
            }
            if (!mf.sharedMesh.isReadable)
            {
                Plugin.Log.LogWarning("C-130 model_3 not readable — rebuild FBX with Read/Write");
                return;
            }
            // Vertices inside a box below and ahead of centre are cut out as hatch halves, and
            // label 0 marks vertices that are not hatch. Worked example: (-0.2, -0.5, 0.7) is
            // inside and becomes the left half. (0.02, -0.5, 0.7) is too close to the centre line
            // and stays in model_3.
            GameObject[] parts = C130MeshSplit.Partition(mf, v =>
            {
                // Twin hatch: split at the centerline X≈0.
                bool door = Mathf.Abs(v.x) > 0.04f && Mathf.Abs(v.x) < 0.34f
                    && v.y < -0.30f && v.z > 0.32f && v.z < 1.08f;
                if (!door) return 0;
                return v.x < 0f ? 1 : 2;
            }, new[] { "c130_gear_nose_door_l", "c130_gear_nose_door_r" }, false);
            if (parts == null)
            {
                Plugin.Log.LogWarning("C-130 model_3 twin hatch cut failed");
                return;
            }
            RecenterNoseDoorHinge(parts, 0, left: true);
            RecenterNoseDoorHinge(parts, 1, left: false);
            Plugin.Log.LogInfo($"C-130 cut model_3 → nose hatches L={parts[0] != null} R={(parts.Length > 1 && parts[1] != null)}");
        }

        private static void RecenterNoseDoorHinge(GameObject[] parts, int i, bool left)
        {
            // A missing piece or mesh is skipped quietly, because either hatch half may have
            // failed to cut.
            if (parts == null || i < 0 || i >= parts.Length || parts[i] == null) return;
            MeshFilter mf = parts[i].GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return;
            Bounds mb = mf.sharedMesh.bounds;
            // Hinge = outboard edge.
            Vector3 pivot = new Vector3(left ? mb.min.x : mb.max.x, mb.center.y, mb.center.z);
            C130MeshSplit.RecenterPivot(mf, pivot);
        }

        /// <summary>Cut the bay door flaps out of model_10.</summary>
        private static void SplitDoorMesh(Transform visual)
        {
            Transform t = FindNamedModel(visual, "model_10");
            if (t == null) return;
            MeshFilter mf = t.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null)
            {
                Plugin.Log.LogWarning("C-130 model_10 has no mesh to split");
                return;
            }
            if (!mf.sharedMesh.isReadable)
            {
                Plugin.Log.LogWarning("C-130 model_10 not readable — rebuild FBX with Read/Write");
                return;
            }
            GameObject[] halves = C130MeshSplit.PartitionByTriangle(mf, (a, b, c) =>
            {
                // Only door flaps; hull and gear bulk are skipped.
                float topY = Mathf.Max(a.y, Mathf.Max(b.y, c.y));
                float botY = Mathf.Min(a.y, Mathf.Min(b.y, c.y));
                if (topY > -0.45f || botY < -0.95f) return 0;
                float cx = (a.x + b.x + c.x) * (1f / 3f);
                float cz = (a.z + b.z + c.z) * (1f / 3f);
                float absCx = Mathf.Abs(cx);
                if (absCx < 0.38f || absCx > 0.56f) return 0;
                if (cz < 0.88f || cz > 2.32f) return 0;
                return cx < 0f ? 1 : 2;
            }, new[] { "c130_gear_door_l", "c130_gear_door_r" }, false);
            if (halves == null)
            {
                Plugin.Log.LogWarning("C-130 model_10 door cut failed — hull cover left whole");
                return;
            }
            RecenterBayDoorHinge(halves, 0);
            RecenterBayDoorHinge(halves, 1);
            Plugin.Log.LogInfo($"C-130 cut model_10 part1 flaps only L={halves[0] != null} R={(halves.Length > 1 && halves[1] != null)}");
        }

        private static void RecenterBayDoorHinge(GameObject[] parts, int i)
        {
            if (parts == null || i < 0 || i >= parts.Length || parts[i] == null) return;
            MeshFilter mf = parts[i].GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return;
            Bounds mb = mf.sharedMesh.bounds;
            // Hinge = top edge.
            Vector3 pivot = new Vector3(mb.center.x, mb.max.y, mb.center.z);
            C130MeshSplit.RecenterPivot(mf, pivot);
        }

        /// <summary>
        /// Moves a piece's pivot to the centre of its mesh bounds. Out-of-range indices and pieces
        /// without a mesh are ignored.
        /// </summary>
        private static void RecenterNamed(GameObject[] parts, int i, bool nose)
        {
            if (parts == null || i < 0 || i >= parts.Length || parts[i] == null) return;
            MeshFilter mf = parts[i].GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return;
            Bounds mb = mf.sharedMesh.bounds;
            C130MeshSplit.RecenterPivot(mf, mb.center);
        }

        private static void RecenterMainDoorHinge(GameObject[] parts, int i, bool left)
        {
            if (parts == null || i < 0 || i >= parts.Length || parts[i] == null) return;
            MeshFilter mf = parts[i].GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return;
            Bounds mb = mf.sharedMesh.bounds;
            Vector3 pivot = new Vector3(left ? mb.min.x : mb.max.x, mb.max.y, mb.center.z);
            C130MeshSplit.RecenterPivot(mf, pivot);
        }

        private static void RecenterDoorHinge(GameObject[] parts, int i, bool left)
        {
            RecenterMainDoorHinge(parts, i, left);
        }

        internal static void FindGearVisuals(Transform visual, Transform[] extraHubs,
            out Transform[] parts, out bool[] nose)
        {
            // The named pieces are gathered in a fixed order. Only the nose wheel is flagged true;
            // the main gear and all the door pieces are flagged false.
            List<Transform> list = new List<Transform>();
            List<bool> flags = new List<bool>();
            void AddNamed(string name, bool isNose)
            {
                Transform t = FindNamedModel(visual, name);
                if (t == null) return;
                list.Add(t);
                flags.Add(isNose);
            }
            AddNamed("c130_gear_nose", true);
            AddNamed("c130_gear_main_l", false);
            AddNamed("c130_gear_main_r", false);
            AddNamed("c130_gear_door_l", false);
            AddNamed("c130_gear_door_r", false);
            AddNamed("c130_gear_nose_door_l", false);
            AddNamed("c130_gear_nose_door_r", false);
            // The given hubs are used only when none of the named pieces exist, and then the first
            // of them is flagged as the nose.
            if (list.Count == 0 && extraHubs != null)
            {
                for (int i = 0; i < extraHubs.Length; i++)
                {
                    if (extraHubs[i] == null) continue;
                    list.Add(extraHubs[i]);
                    flags.Add(i == 0);
                }
            }
            parts = list.ToArray();
            nose = flags.ToArray();
        }

        /// <summary>
        /// Child whose normalized name matches; a match with renderers wins.
        /// </summary>
        internal static Transform FindNamedModel(Transform root, string model)
        {
            if (root == null || string.IsNullOrEmpty(model)) return null;
            string want = NormalizeModelName(model);
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            Transform best = null;
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                if (t == null) continue;
                if (NormalizeModelName(t.name) != want) continue;
                // A later match replaces an earlier one only when its subtree has renderers. Among
                // matches with renderers the last one found wins, and a match without renderers is
                // kept only if nothing else matches.
                if (best == null || t.GetComponentsInChildren<Renderer>(true).Length > 0)
                    best = t;
            }
            return best;
        }

        private static string NormalizeModelName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            string n = name.Trim().ToLowerInvariant();
            // Worked example: "Model 16 (Clone)" becomes "model_16_(clone)" and is then cut at the
            // parenthesis and trimmed to "model_16". "Model.001" becomes "model_001".
            n = n.Replace(' ', '_').Replace('.', '_');
            int paren = n.IndexOf('(');
            // paren > 0 means a name that starts with '(' is left uncut.
            if (paren > 0) n = n.Substring(0, paren).TrimEnd('_');
            return n;
        }

        internal static Vector3 VisualForward(Transform visual)
        {
            Vector3 fwd = Vector3.ProjectOnPlane(visual.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.0001f) fwd = visual.forward;
            return fwd.normalized;
        }

        internal static Vector3 RendererCenter(Transform t)
        {
            if (t == null) return Vector3.zero;
            Renderer[] rs = t.GetComponentsInChildren<Renderer>(true);
            // Without renderers, the transform's own position is used. Placeholder hubs from
            // MakeProxyHub therefore resolve to the point where they were placed.
            if (rs == null || rs.Length == 0) return t.position;
            Bounds bb = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++)
            {
                if (rs[i] == null) continue;
                bb.Encapsulate(rs[i].bounds);
            }
            return bb.center;
        }

        internal static Bounds RendererBounds(Transform t)
        {
            Renderer[] rs = t != null ? t.GetComponentsInChildren<Renderer>(true) : null;
            if (rs == null || rs.Length == 0)
                return new Bounds(t != null ? t.position : Vector3.zero, Vector3.one);
            Bounds bb = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++)
            {
                if (rs[i] == null) continue;
                bb.Encapsulate(rs[i].bounds);
            }
            return bb;
        }

        internal static Bounds Encapsulate(Transform root)
        {
            Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
            if (rs == null || rs.Length == 0)
                return new Bounds(root.position, Vector3.one);
            // The have flag makes the first enabled renderer seed the bounds. Starting from the
            // default bounds would drag the world origin into the result.
            Bounds b = default(Bounds);
            bool have = false;
            for (int i = 0; i < rs.Length; i++)
            {
                // Unlike RendererCenter and RendererBounds, disabled renderers are ignored here.
                if (rs[i] == null || !rs[i].enabled) continue;
                if (!have) { b = rs[i].bounds; have = true; }
                else b.Encapsulate(rs[i].bounds);
            }
            if (!have)
                return new Bounds(root.position, Vector3.one);
            return b;
        }

        private static void FlattenAuthoredScale(Transform visual)
        {
            Vector3 scale = visual.localScale;
            if (visual.childCount > 0)
            {
                Vector3 child = visual.GetChild(0).localScale;
                // The first child's scale decides whether there is an authored scale to fold.
                // Children within 0.05 of that scale are reset to 1.
                if (!ApproximatelyOne(child) && Mathf.Abs(child.x) > 0.01f)
                {
                    scale = Vector3.Scale(scale, child);
                    for (int i = 0; i < visual.childCount; i++)
                    {
                        Transform ct = visual.GetChild(i);
                        if (Vector3.Distance(ct.localScale, child) > 0.05f) continue;
                        Vector3 lp = ct.localPosition;
                        // The local position is divided by the folded scale so the child keeps its
                        // world position. Worked example: a child at X 100 with scale 0.01 is
                        // moved to X 10000, and under a parent now scaled 0.01 it still sits at
                        // world 100.
                        ct.localPosition = new Vector3(lp.x / child.x, lp.y / child.y, lp.z / child.z);
                        ct.localScale = Vector3.one;
                    }
                }
            }
            // A near-zero X scale falls back to unit scale, and absolute values remove any
            // mirroring. The visual never ends with a negative or collapsed scale.
            if (Mathf.Abs(scale.x) < 0.01f) scale = Vector3.one;
            scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            if (scale.x < 0.01f) scale = Vector3.one;
            visual.localScale = scale;
        }

        private static void OrientNoseForward(Transform visual)
        {
            Bounds body = Encapsulate(visual);
            Transform[] props = FindPropTransforms(visual);
            Vector3 noseHint;
            if (props.Length > 0)
            {
                Vector3 sum = Vector3.zero;
                for (int i = 0; i < props.Length; i++) sum += props[i].position;
                noseHint = sum / props.Length;
            }
            else
                noseHint = FindCockpitCenter(visual, body, Vector3.forward);
            Vector3 toNose = Vector3.ProjectOnPlane(noseHint - body.center, Vector3.up);
            if (toNose.sqrMagnitude < 0.0001f)
                toNose = Vector3.ProjectOnPlane(visual.forward, Vector3.up);
            if (toNose.sqrMagnitude < 0.0001f) toNose = Vector3.forward;
            toNose.Normalize();
            visual.rotation = Quaternion.LookRotation(toNose, Vector3.up);
            Physics.SyncTransforms();
            // Belly = compact hull bottom only (not prop AABB min.y).
            body = Encapsulate(visual);
            float propY = AveragePropY(props, body.center.y);
            float bellyY = LowestCompactMeshY(visual, body);
            if (bellyY > propY)
            {
                visual.Rotate(toNose, 180f, Space.World);
                Physics.SyncTransforms();
                Plugin.Log.LogInfo($"C-130 orient: roll 180, belly Y={bellyY:F2} was above props Y={propY:F2}");
            }
        }

        private static float AveragePropY(Transform[] props, float fallback)
        {
            if (props == null || props.Length == 0) return fallback;
            float sum = 0f;
            int n = 0;
            for (int i = 0; i < props.Length; i++)
            {
                if (props[i] == null) continue;
                sum += props[i].position.y;
                n++;
            }
            if (n <= 0) return fallback;
            return sum / n;
        }

        /// <summary>
        /// The belly is the lowest bottom among pieces that are not props, that are shorter than
        /// 38% of the hull height and narrower than 70% of its width. This leaves out whole-hull,
        /// wing and tail pieces. With no such piece, the hull bottom is used.
        /// </summary>
        private static float LowestCompactMeshY(Transform visual, Bounds body)
        {
            float low = float.MaxValue;
            Renderer[] rs = visual.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                Renderer r = rs[i];
                if (r == null) continue;
                Bounds rb = r.bounds;
                if (LooksLikeProp(rb, body)) continue;
                if (rb.size.y > body.size.y * 0.38f) continue;
                if (rb.size.x > body.size.x * 0.7f) continue;
                low = Mathf.Min(low, rb.min.y);
            }
            if (low >= 100000000f) return body.min.y;
            return low;
        }

        /// <summary>
        /// The length is measured along the flattened forward, using each renderer's AABB corners
        /// projected relative to the visual's position.
        /// </summary>
        private static void FitFuselageLength(Transform visual)
        {
            Bounds body = Encapsulate(visual);
            Vector3 along = Vector3.ProjectOnPlane(visual.forward, Vector3.up);
            if (along.sqrMagnitude < 0.0001f) along = visual.forward;
            along.Normalize();
            float minA = float.MaxValue;
            float maxA = float.MinValue;
            Renderer[] rs = visual.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] == null) continue;
                Bounds rb = rs[i].bounds;
                if (LooksLikeProp(rb, body)) continue;
                // Wide, flat pieces (over 55% of the span and under 45% of the height) are left
                // out, so wings do not count toward the fuselage length.
                if (rb.size.x > body.size.x * 0.55f && rb.size.y < body.size.y * 0.45f) continue;
                float a0 = Vector3.Dot(rb.min - visual.position, along);
                float a1 = Vector3.Dot(rb.max - visual.position, along);
                minA = Mathf.Min(minA, Mathf.Min(a0, a1));
                maxA = Mathf.Max(maxA, Mathf.Max(a0, a1));
            }
            float currentLength = maxA - minA;
            // Lengths under 4 are treated as bad measurements, and the larger of the bounds depth
            // and 4 is used instead.
            if (currentLength < 4f) currentLength = Mathf.Max(body.size.z, 4f);
            float desired = C130Config.TargetLength;
            // Worked example: a measured length of 20 with a target of 30 gives a ratio of 1.5.
            // That ratio is multiplied by SpawnScale and applied to the current scale.
            float ratio = desired / currentLength;
            if (ratio < 0f) ratio = -ratio;
            visual.localScale *= ratio * C130Config.SpawnScale;
            Vector3 s = visual.localScale;
            visual.localScale = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            Physics.SyncTransforms();
            Plugin.Log.LogInfo($"C-130 fit fuselage {currentLength:F2} → {desired:F2} (×{ratio:F3})");
        }

        private static void RecenterOnAabb(Transform visual)
        {
            Bounds bounds = Encapsulate(visual);
            float bellyY = CompactBellyWorldY(visual);
            if (bellyY > 100000000f) bellyY = bounds.min.y;
            Vector3 desiredWorld = new Vector3(bounds.center.x, bellyY, bounds.center.z);
            // The target point is the bounds centre in X and Z at belly height, converted to
            // visual-local units. Each child is then shifted by the opposite amount, so the
            // visual's own origin ends up at that point.
            Vector3 delta = visual.InverseTransformPoint(desiredWorld);
            // Shifts under 0.1 units are ignored, so repeated calls settle instead of nudging
            // forever.
            if (delta.sqrMagnitude < 0.01f) return;
            for (int i = 0; i < visual.childCount; i++)
                visual.GetChild(i).localPosition -= delta;
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Fills hubs and fronts in step. Wheel-shaped renderers are used first, and otherwise a
        /// nose piece plus one wide main piece are turned into placeholder hubs. The caller rejects
        /// a result with fewer than 3 or more than 5 hubs.
        /// </summary>
        private static void DetectGearHubs(Transform visual, List<Transform> hubs, List<bool> fronts)
        {
            Bounds body = Encapsulate(visual);
            Vector3 fwd = Vector3.ProjectOnPlane(visual.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.0001f) fwd = visual.forward;
            fwd.Normalize();
            List<Renderer> wheels = new List<Renderer>();
            Renderer[] all = visual.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Renderer r = all[i];
                if (r == null) continue;
                if (LooksLikeProp(r.bounds, body)) continue;
                if (!LooksLikeWheel(r.bounds, body)) continue;
                wheels.Add(r);
            }
            if (wheels.Count >= 3)
            {
                // Wheels are sorted from the front to the back along the flattened forward.
                wheels.Sort((a, b) =>
                {
                    return Vector3.Dot(b.bounds.center, fwd).CompareTo(Vector3.Dot(a.bounds.center, fwd));
                });
                for (int i = 0; i < wheels.Count; i++)
                {
                    hubs.Add(wheels[i].transform);
                    // The frontmost wheel is always front. Any other wheel counts as front when
                    // its centre is more than 18% of the hull depth ahead of the hull centre.
                    fronts.Add(i == 0 || Vector3.Dot(wheels[i].bounds.center - body.center, fwd) > body.size.z * 0.18f);
                }
                return;
            }
            Renderer noseR = null;
            Renderer mainR = null;
            float noseBest = float.MinValue;
            float mainBest = 0f;
            for (int gi = 0; gi < all.Length; gi++)
            {
                Renderer r = all[gi];
                if (r == null) continue;
                Bounds ib = r.bounds;
                if (LooksLikeProp(ib, body)) continue;
                if (ib.min.y > body.min.y + 2.6f) continue;
                if (ib.size.y > 4.2f) continue;
                float d = Vector3.Dot(ib.center - body.center, fwd);
                // The nose candidate is the low, narrow (under 6 wide) piece furthest forward
                // beyond 18% of the hull depth.
                if (d > body.size.z * 0.18f && d > noseBest && ib.size.x < 6f)
                {
                    noseBest = d;
                    noseR = r;
                }
                float area = ib.size.x * ib.size.z;
                // The main candidate is the low piece within 22% of the depth from the centre that
                // is wider than 3.2 and has the largest X×Z footprint.
                if (Mathf.Abs(d) < body.size.z * 0.22f && ib.size.x > 3.2f && area > mainBest)
                {
                    mainBest = area;
                    mainR = r;
                }
            }
            if (noseR != null)
            {
                hubs.Add(MakeProxyHub(visual, noseR.bounds.center, "c130_nose_hub"));
                fronts.Add(true);
            }
            if (mainR != null)
            {
                Vector3 c = mainR.bounds.center;
                Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
                // The main piece is split into left and right hubs. Worked example: extents.x of 4
                // gives a side offset of 2.2, and any offset below 1.1 is raised to 1.1.
                float span = Mathf.Max(1.1f, mainR.bounds.extents.x * 0.55f);
                hubs.Add(MakeProxyHub(visual, c - right * span, "c130_main_l"));
                fronts.Add(false);
                hubs.Add(MakeProxyHub(visual, c + right * span, "c130_main_r"));
                fronts.Add(false);
            }
        }

        private static void SpawnFallbackHubs(Transform root, Transform visual, List<Transform> hubs, List<bool> fronts)
        {
            Bounds body = Encapsulate(visual);
            Vector3 fwd = Vector3.ProjectOnPlane(root.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.0001f) fwd = root.forward;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
            float hullW = EstimateFuselageWidth(visual, body);
            float lowestY = CompactBellyWorldY(visual);
            // The estimated width is clamped to 3.8..7.5, so the side offset works out to
            // 1.976..2.4. Worked example: a width of 4 gives 2.08.
            float skid = Mathf.Clamp(hullW * 0.52f, 1.35f, 2.4f);
            // All three hubs are placed at belly height. The nose is 32% of the hull depth
            // forward, and the two mains are 4% aft and spread to each side.
            hubs.Add(MakeProxyHub(visual, body.center + fwd * (body.size.z * 0.32f) + Vector3.up * (lowestY - body.center.y), "c130_fb_nose"));
            fronts.Add(true);
            hubs.Add(MakeProxyHub(visual, body.center - right * skid - fwd * (body.size.z * 0.04f) + Vector3.up * (lowestY - body.center.y), "c130_fb_ml"));
            fronts.Add(false);
            hubs.Add(MakeProxyHub(visual, body.center + right * skid - fwd * (body.size.z * 0.04f) + Vector3.up * (lowestY - body.center.y), "c130_fb_mr"));
            fronts.Add(false);
        }

        private static Transform MakeProxyHub(Transform visual, Vector3 world, string name)
        {
            // visual.Find looks only at direct children. An existing hub of the same name is moved
            // rather than duplicated, so repeated setup reuses it.
            Transform existing = visual.Find(name);
            if (existing != null) { existing.position = world; existing.rotation = visual.rotation; return existing; }
            GameObject go = new GameObject(name);
            Transform t = go.transform;
            t.SetParent(visual, true);
            t.position = world;
            t.rotation = visual.rotation;
            return t;
        }

        private static Vector3 FindCockpitCenter(Transform visual, Bounds body, Vector3 fwd)
        {
            Vector3 sum = Vector3.zero;
            int n = 0;
            Renderer[] rs = visual.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                Renderer r = rs[i];
                if (r == null) continue;
                Bounds b = r.bounds;
                // Only pieces at least 28% of the hull depth ahead of centre, with a bounds
                // diagonal of 8 or less, are averaged.
                if (Vector3.Dot(b.center - body.center, fwd) < body.size.z * 0.28f) continue;
                if (b.size.magnitude > 8f) continue;
                sum += b.center;
                n++;
            }
            // With fewer than three such pieces, a fixed estimate is used instead: 34% of the
            // depth forward and 18% of the height up from the centre.
            if (n < 3) return body.center + fwd * (body.size.z * 0.34f) + Vector3.up * (body.size.y * 0.18f);
            return sum / n;
        }

        /// <summary>Widest tall mid-hull piece, clamped to a plausible fuselage width.</summary>
        private static float EstimateFuselageWidth(Transform visual, Bounds body)
        {
            // The starting width is 16% of the full span. Worked example: a 40-wide model starts
            // at 6.4.
            float w = body.size.x * 0.16f;
            Vector3 fwd = Vector3.ProjectOnPlane(visual.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.0001f) fwd = visual.forward;
            fwd.Normalize();
            Renderer[] rs = visual.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                Renderer r = rs[i];
                if (r == null) continue;
                Bounds rb = r.bounds;
                if (LooksLikeProp(rb, body)) continue;
                if (Mathf.Abs(Vector3.Dot(rb.center - body.center, fwd)) > body.size.z * 0.22f) continue;
                if (rb.size.y < 2.4f) continue;
                // Only tall (at least 2.4) mid-hull pieces wider than 3.2 and narrower than 28% of
                // the span can raise the width. The 28% limit rules out the wings.
                if (rb.size.x <= 3.2f || rb.size.x >= body.size.x * 0.28f) continue;
                w = Mathf.Max(w, rb.size.x);
            }
            return Mathf.Clamp(w, 3.8f, 7.5f);
        }

        private static float MeasureRadius(Transform hub)
        {
            Renderer[] rs = hub.GetComponentsInChildren<Renderer>(true);
            if (rs == null || rs.Length == 0) return 0.52f;
            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++)
                if (rs[i] != null) b.Encapsulate(rs[i].bounds);
            return Mathf.Clamp(Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) * 0.48f, C130Config.WheelRadiusMin, C130Config.WheelRadiusMax);
        }

        /// <summary>
        /// Matching is case-insensitive. A name matches when it starts with "model_62" or contains
        /// "prop" anywhere, and ShouldMeshCollide uses the same test to skip these pieces.
        /// </summary>
        private static bool IsPropName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToLowerInvariant();
            if (n.StartsWith("model_62")) return true;
            return n.Contains("prop");
        }

        /// <summary>
        /// The bounds sides are sorted as thin, middle and long. A prop is a flat, roughly round
        /// piece 1.7..9.5 long, with its thin side at most 40% of the long side and its middle side
        /// at least 68%, centred above 28% of the hull height. Worked example: 4 × 0.3 × 3.9 at mid
        /// height qualifies.
        /// </summary>
        private static bool LooksLikeProp(Bounds bb, Bounds body)
        {
            Vector3 s = bb.size;
            float thin = Min3(s);
            float length = Max3(s);
            float width = Mid3(s);
            if (length < 1.7f || length > 9.5f) return false;
            if (thin > length * 0.4f) return false;
            if (width < length * 0.68f) return false;
            return bb.center.y > body.min.y + body.size.y * 0.28f;
        }

        /// <summary>
        /// A wheel is a flat, roundish piece 0.32..1.7 across whose bottom is within 2.4 of the
        /// hull bottom. Worked example: 1.2 × 0.5 × 1.2 passes because 0.5 ≤ 0.576 and 1.2 ≥ 0.744.
        /// </summary>
        private static bool LooksLikeWheel(Bounds bb, Bounds body)
        {
            Vector3 s = bb.size;
            float thin = Min3(s);
            float length = Max3(s);
            float width = Mid3(s);
            if (length < 0.32f || length > 1.7f) return false;
            if (thin > length * 0.48f) return false;
            if (width < length * 0.62f) return false;
            return bb.min.y < body.min.y + 2.4f;
        }

        private static float Min3(Vector3 s) { return Mathf.Min(s.x, Mathf.Min(s.y, s.z)); }
        private static float Max3(Vector3 s) { return Mathf.Max(s.x, Mathf.Max(s.y, s.z)); }
        /// <summary>
        /// The middle side is found by subtraction. Worked example: (3, 1, 2) gives 6 − 1 − 3 = 2.
        /// </summary>
        private static float Mid3(Vector3 s) { return s.x + s.y + s.z - Min3(s) - Max3(s); }

        internal static void IgnoreAgainstWheels(Collider col, WheelCollider[] wheels)
        {
            if (col == null || wheels == null) return;
            for (int i = 0; i < wheels.Length; i++)
            {
                WheelCollider w = wheels[i];
                if (w == null) continue;
                // The ignore is set for each pair of this collider and a wheel collider.
                Physics.IgnoreCollision(col, w, true);
            }
        }

        /// <summary>
        /// Returns all eight corners, so callers can transform them into another space and find its
        /// exact extent there.
        /// </summary>
        internal static Vector3[] BoundsCorners(Bounds bb)
        {
            Vector3 e = bb.extents;
            Vector3 c = bb.center;
            return new[]
            {
                c + new Vector3(-e.x, -e.y, -e.z),
                c + new Vector3(-e.x, -e.y, e.z),
                c + new Vector3(-e.x, e.y, -e.z),
                c + new Vector3(-e.x, e.y, e.z),
                c + new Vector3(e.x, -e.y, -e.z),
                c + new Vector3(e.x, -e.y, e.z),
                c + new Vector3(e.x, e.y, -e.z),
                c + new Vector3(e.x, e.y, e.z)
            };
        }

        private static float WheelContactLocalY(Transform root, WheelCollider[] wheels, float fallback)
        {
            float low = float.MaxValue;
            if (wheels != null)
            {
                for (int i = 0; i < wheels.Length; i++)
                {
                    WheelCollider w = wheels[i];
                    if (w == null) continue;
                    // The wheel bottom is taken in root-local Y as the collider position minus its
                    // radius. The lowest of these gives the contact height.
                    float wy = root.InverseTransformPoint(w.transform.position).y - w.radius;
                    if (wy < low) low = wy;
                }
            }
            // When no wheels are present, the caller's fallback is used, which is the hull bottom
            // in ApplyBodyColliders.
            if (low >= 100000000f) return fallback;
            return low;
        }

        /// <summary>Cargo deck height near the top of the ramp body, else a fixed height above wheel contact.</summary>
        private static float EstimateCargoDeckLocalY(Transform root, Transform visual, float contactY)
        {
            float deck = contactY + C130Config.CargoDeckHeight;
            if (TryFindRampMeshes(visual, out Transform rampBody, out _) && rampBody != null)
            {
                Bounds hb = RendererBounds(rampBody);
                // Takes the point 90% of the way up the ramp body's bounds. Worked example: with
                // contact at 0 and ramp bounds from 0.2 to 1.2, the deck is 1.1.
                float hy = root.InverseTransformPoint(new Vector3(
                    hb.center.x, Mathf.Lerp(hb.min.y, hb.max.y, 0.9f), hb.center.z)).y;
                // A ramp top less than 0.5 above the wheel contact is treated as wrong, and the
                // configured deck height is used.
                if (hy < contactY + 0.5f) return deck;
                return hy;
            }
            return deck;
        }

        private static bool TryRampLocalZ(Transform root, Transform visual, out float aftZ, out float lipZ)
        {
            aftZ = 0f;
            lipZ = 0f;
            if (!TryFindRampMeshes(visual, out Transform rampBody, out _) || rampBody == null)
                return false;
            // All eight corners are transformed into root space, so the Z range stays correct even
            // when the ramp is turned relative to the root.
            Vector3[] c = BoundsCorners(RendererBounds(rampBody));
            float lo = float.MaxValue;
            float hi = float.MinValue;
            for (int i = 0; i < c.Length; i++)
            {
                float z = root.InverseTransformPoint(c[i]).z;
                if (z < lo) lo = z;
                if (z > hi) hi = z;
            }
            // A ramp less than 0.4 deep in root Z is rejected, so ApplyBodyColliders keeps its 10%
            // aft estimate.
            if (hi - lo < 0.4f) return false;
            aftZ = lo;
            lipZ = hi;
            return true;
        }

        private static void IgnoreAgainstWheels(Transform root, WheelCollider[] wheels)
        {
            if (root == null || wheels == null) return;
            // This covers every box under the root, including the disabled car boxes and the
            // freshly added cargo floor and aft door.
            BoxCollider[] cols = root.GetComponentsInChildren<BoxCollider>(true);
            for (int i = 0; i < cols.Length; i++)
                IgnoreAgainstWheels(cols[i], wheels);
        }

        private static void AddBox(Transform root, string name, Vector3 localCenter, Vector3 size)
        {
            // The box is reused by name when present. Because DestroyNamed unparents the old boxes
            // first, a rebuild creates a new one.
            Transform t = root.Find(name);
            if (t == null)
            {
                t = new GameObject(name).transform;
                t.SetParent(root, false);
                t.gameObject.AddComponent<BoxCollider>();
            }
            t.localPosition = localCenter;
            t.localRotation = Quaternion.identity;
            BoxCollider bc = t.GetComponent<BoxCollider>();
            if (bc == null) bc = t.gameObject.AddComponent<BoxCollider>();
            bc.center = Vector3.zero;
            // Sizes are made positive and the collider is centred on its own object, so
            // localCenter alone places the box.
            bc.size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
        }

        private static bool ApproximatelyOne(Vector3 s)
        {
            // Each axis must be within 0.02 of 1, so a scale of (1, 1, 0.97) is not counted as
            // unit.
            return Mathf.Abs(s.x - 1f) < 0.02f && Mathf.Abs(s.y - 1f) < 0.02f && Mathf.Abs(s.z - 1f) < 0.02f;
        }
    }
}
