/*
 * Builds five unshadowed per-pixel point lights around a vehicle's visual and drives them each
 * frame from the controller's LightsOn flag. Initialize must run first: it stores the controller
 * and places the lights from the visual's combined bounds, with the wing-tip pair at the mean
 * height of the prop transforms. Update eases one shared fade value toward on or off, scales the
 * steady nav and tail lights by it, and pulses the beacon and strobe with PingPong on game time.
 * Set clamps each intensity and switches a light off below a small threshold.
 */
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>Diagnostic aircraft lights: red/green nav at fixed world offsets (no orbs).</summary>
    internal class C130Lights : MonoBehaviour
    {
        private HumveeVehicleController _controller;

        private Light _navL;
        private Light _navR;
        private Light _tail;
        private Light _beacon;
        private Light _strobe;
        private float _headFade;

        /// <summary>
        /// With a null visual only the controller is stored and no lights exist; Update still runs,
        /// but each Set call returns early on the null light.
        /// </summary>
        internal void Initialize(HumveeVehicleController controller, Transform visual)
        {
            _controller = controller;
            if (visual == null)
                return;

            C130VehicleSetup.StripCarLampLeftovers(visual);

            var tr = transform;
            var bounds = C130VehicleSetup.Encapsulate(visual);
            var props = C130VehicleSetup.FindPropTransforms(visual);
            // Height starts at the bounds centre and is replaced by the mean Y of the non-null
            // props, e.g. props at 3 and 5 give 4; if every entry is null, np stays 0 and deckY
            // stays 0.
            float deckY = bounds.center.y;
            if (props != null && props.Length > 0)
            {
                deckY = 0f;
                int np = 0;
                for (int i = 0; i < props.Length; i++)
                {
                    if (props[i] == null) continue;
                    deckY += props[i].position.y;
                    np++;
                }

                if (np > 0) deckY /= np;
            }

            // Left/right and fore/aft come from this component's own axes, while up is always
            // world up.
            var worldRight = tr.right;
            var worldFwd = tr.forward;
            var worldUp = Vector3.up;

            // 98% and 92% of the extents pull the lights slightly inside the bounds, with floors
            // of 4 and 6 units, e.g. extents.x 10 gives 9.8 but extents.x 3 gives 4.
            float halfSpanX = Mathf.Max(4f, bounds.extents.x * 0.98f);
            float halfLenZ = Mathf.Max(6f, bounds.extents.z * 0.92f);

            // ForcePixel = world-space point lights; keep near the visual bounds (not 100m+ out)
            var centerWorld = new Vector3(bounds.center.x, deckY, bounds.center.z);
            var navLPos = centerWorld - worldRight * halfSpanX + worldUp * 0.12f;
            var navRPos = centerWorld + worldRight * halfSpanX + worldUp * 0.12f;
            // Tail and strobe share the same rear offset and differ only in height (42% and 62% of
            // the vertical extent); the beacon sits 55% up and 8% of the half length behind
            // centre.
            var tailPos = bounds.center - worldFwd * halfLenZ + worldUp * (bounds.extents.y * 0.42f);
            var beaconPos = bounds.center + worldUp * (bounds.extents.y * 0.55f) -
                            worldFwd * (bounds.extents.z * 0.08f);
            var strobePos = bounds.center - worldFwd * halfLenZ + worldUp * (bounds.extents.y * 0.62f);

            _navL = MakePoint("c130_nav_l", navLPos, new Color(1f, 0.07f, 0.05f), C130Config.NavLightRange);
            _navR = MakePoint("c130_nav_r", navRPos, new Color(0.05f, 1f, 0.12f), C130Config.NavLightRange);
            _tail = MakePoint("c130_nav_tail", tailPos, new Color(1f, 0.96f, 0.88f), C130Config.NavLightRange * 0.85f);
            _beacon = MakePoint("c130_beacon", beaconPos, new Color(1f, 0.12f, 0.06f), C130Config.BeaconRange);
            _strobe = MakePoint("c130_strobe", strobePos, Color.white, 12f);
            Plugin.Log.LogInfo("C-130 lights: ForcePixel nav R/G + tail + beacon (no orbs)");
        }

        private void Update()
        {
            if (_controller == null) return;

            bool headOn = _controller.LightsOn;
            // The rate of 6 per second takes the fade from 0 to 1 in about a sixth of a second.
            _headFade = Mathf.MoveTowards(_headFade, headOn ? 1f : 0f, Time.deltaTime * 6f);
            // ForcePixel point lights look dim at HMMWV-scale intensity; boosted here.
            float fade = _headFade;
            Set(_navL, fade * C130Config.NavLightIntensity);
            Set(_navR, fade * C130Config.NavLightIntensity);
            Set(_tail, fade * C130Config.NavLightIntensity * 0.85f);

            float beacon = 0f;
            float strobe = 0f;
            if (fade > 0.05f)
            {
                // PingPong rises and falls over 2/Hz seconds; the beacon is full above 0.48 (52%
                // of the cycle) and otherwise dim at 0.12, not off, while the strobe fires only
                // above 0.78.
                beacon = (Mathf.PingPong(Time.time * C130Config.BeaconHz, 1f) > 0.48f ? 1f : 0.12f) * fade;
                strobe = (Mathf.PingPong(Time.time * C130Config.StrobeHz, 1f) > 0.78f ? 1f : 0f) * fade;
            }

            Set(_beacon, beacon * C130Config.BeaconIntensity);
            Set(_strobe, strobe * C130Config.StrobeIntensity);
        }

        /// <summary>
        /// The light is parented first and then given its world position, so it follows this object
        /// afterwards; it starts disabled at zero intensity until Set turns it on.
        /// </summary>
        private Light MakePoint(string name, Vector3 world, Color color, float range)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.position = world;

            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = color;
            l.intensity = 0f;
            l.range = range;
            l.shadows = LightShadows.None;
            l.renderMode = LightRenderMode.ForcePixel;
            l.enabled = false;
            return l;
        }

        /// <summary>
        /// Negative input is clamped to 0, and a light is enabled only above 0.04, e.g. 0.03 stores
        /// the intensity but leaves it disabled.
        /// </summary>
        private static void Set(Light light, float intensity)
        {
            if (light == null) return;
            light.intensity = Mathf.Max(0f, intensity);
            // Explicit enable/disable — intensity alone did not light nav near player.
            light.enabled = intensity > 0.04f;
        }
    }
}
