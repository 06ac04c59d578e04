/*
 * Draws a cockpit instrument panel with Unity's immediate-mode GUI, only while the local player is
 * in the driver seat or is the commander. Each OnGUI pass reads flight state from sibling
 * C130Flight, C130Ramp, C130Gear and the vehicle controller, substitutes defaults for any that are
 * missing, and passes plain values down to the gauge, attitude, readout, lamp and hint drawing
 * methods. Textures are generated in code by Initialize and regenerated in OnGUI if the gauge face
 * is missing. The attitude ball is painted pixel by pixel into a cached texture that is rebuilt
 * only when the rounded pitch or roll changes. OnDestroy frees the generated textures.
 */
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>Cockpit flight instruments: gauges, attitude indicator, digital readouts and status lamps.</summary>
    internal class C130Hud : MonoBehaviour
    {
        /// <summary>
        /// Filled by Initialize; OnGUI draws nothing until both _controller and _seating are set.
        /// </summary>
        private HumveeVehicleController _controller;
        private C130Flight _flight;
        private C130Ramp _ramp;
        private C130Gear _gear;
        private HumveeSeating _seating;

        private Texture2D _panelBg;
        private Texture2D _panelInner;
        private Texture2D _frameBorder;
        private Texture2D _frameHighlight;
        private Texture2D _divider;
        private Texture2D _statusBg;

        private Texture2D _gaugeFace;
        private Texture2D _needleTex;
        private Texture2D _tickMajor;
        private Texture2D _tickMinor;
        private Texture2D _tickRed;
        private Texture2D _hubRing;
        private Texture2D _hubCenter;
        private Texture2D _dotGreen;
        private Texture2D _dotRed;
        private Texture2D _dotAmber;
        private Texture2D _dotOff;
        private Texture2D _digitBg;
        private Texture2D _boltHead;

        private Texture2D _skyTex;
        private Texture2D _gndTex;
        private Texture2D _horizonLine;
        private Texture2D _wingBar;
        private Texture2D _maskRing;
        /// <summary>
        /// Cached attitude image, rebuilt by EnsureAttitudeBake; the 999 start values together with
        /// the null texture make the first call always bake.
        /// </summary>
        private Texture2D _attBake;
        private float _attBakePitch = 999f;
        private float _attBakeRoll = 999f;
        /// <summary>
        /// Pixel buffer reused between bakes; it is reallocated together with _attBake so its
        /// length stays size*size.
        /// </summary>
        private Color32[] _attPix;

        private GUIStyle _tickLabel;
        private GUIStyle _gaugeUnitLabel;
        private GUIStyle _infoLabel;
        private GUIStyle _unitLabel;
        private GUIStyle _warn;
        private GUIStyle _tiny;
        private GUIStyle _readout;
        private GUIStyle _readoutSm;
        /// <summary>
        /// Styles are built lazily on the first OnGUI pass because they copy GUI.skin.label, which
        /// Unity only allows inside OnGUI.
        /// </summary>
        private bool _stylesReady;

        /// <summary>
        /// The first and last entries are the dial's minimum and maximum, and every entry gets a
        /// label and a major tick; e.g. VsTicks spans -30..30, so 0 m/s lands at ratio 0.5 and
        /// points straight up.
        /// </summary>
        private static readonly int[] AirspeedTicks = { 0, 150, 300, 450, 600 };
        private static readonly int[] AltTicks = { 0, 125, 250, 375, 500 };
        private static readonly int[] VsTicks = { -30, -15, 0, 15, 30 };

        // ---- Layout (premium multi-function cockpit panel) ----
        private const float PanelW = 620f;
        /// <summary>
        /// Sizes are in unscaled GUI pixels.
        /// </summary>
        private const float PanelH = 248f;
        private const float GaugeSize = 96f;
        private const float AttitudeSize = 96f;
        private const float GaugeGap = 9f;
        private const float Border = 2f;
        private const float BoltSize = 9f;
        private const float BoltInset = 5f;
        private const float StatusColW = 138f;
        private const float LampRowH = 13.5f;
        private const float LampDot = 8f;
        /// <summary>
        /// Radii are fractions of GaugeSize, matched to MakeGaugeFace's bands (dial to 0.415, ring
        /// to 0.45, bezel to 0.48): major ticks 0.422–0.478 span ring and bezel, minor ticks
        /// 0.45–0.474 sit in the bezel only, and labels at 0.34 fall inside the dial.
        /// </summary>
        private const float LabelRingRadius = 0.34f;
        private const float TickOuterMajor = 0.478f;
        private const float TickInnerMajor = 0.422f;
        private const float TickOuterMinor = 0.474f;
        private const float TickInnerMinor = 0.45f;
        /// <summary>
        /// Three minors split each pair of major ticks into quarters.
        /// </summary>
        private const int MinorsPerSegment = 3;

        /// <summary>
        /// Looks up sibling components on the same GameObject; any of them may be absent, and OnGUI
        /// then falls back to defaults for its values.
        /// </summary>
        internal void Initialize(HumveeVehicleController controller)
        {
            _controller = controller;
            _flight = GetComponent<C130Flight>();
            _ramp = GetComponent<C130Ramp>();
            _gear = GetComponent<C130Gear>();
            _seating = GetComponent<HumveeSeating>();
            GenerateTextures();
        }

        private void OnGUI()
        {
            if (_controller == null || _seating == null) return;
            if (Player.m_localPlayer == null) return;
            // Passengers see no panel; only the driver seat or the commander does.
            if (!_seating.IsLocalPlayerInDriverSeat() && !_seating.IsLocalPlayerCommander()) return;

            InitStyles();
            // The whole texture set is regenerated when the gauge face is null.
            if (_gaugeFace == null) GenerateTextures();

            // Tick and needle drawing rotate GUI.matrix and restore it themselves; this outer save
            // and restore returns the matrix unchanged at the end of the pass.
            Matrix4x4 prevMatrix = GUI.matrix;
            // Snap rounds to whole pixels so the panel does not blur; e.g. a 1920-wide screen puts
            // px at (1920-620)/2 = 650, and py leaves 28 px below the panel for the hint bar.
            float px = Snap((Screen.width - PanelW) * 0.5f);
            float py = Snap(Screen.height - PanelH - 28f);

            DrawPanelFrame(px, py);

            // Without a C130Flight component the airspeed falls back to the controller's km/h
            // speed; the ×3.6 converts m/s to km/h, and the G readout defaults to 1.
            float ias = _flight != null ? _flight.AirspeedMs * 3.6f : _controller.SpeedKmh;
            float alt = _flight != null ? _flight.AltitudeM : 0f;
            float vs = _flight != null ? _flight.VerticalSpeedMs : 0f;
            float gs = _flight != null ? _flight.GroundSpeedMs * 3.6f : ias;
            int hdg = _flight != null ? _flight.Heading : 0;
            float thr = _flight != null ? _flight.Throttle01 * 100f : 0f;
            float pitch = _flight != null ? _flight.PitchDeg : 0f;
            float roll = _flight != null ? _flight.RollDeg : 0f;
            float aoa = _flight != null ? _flight.AngleOfAttackDeg : 0f;
            float beta = _flight != null ? _flight.SideslipDeg : 0f;
            float gLoad = _flight != null ? _flight.LoadFactorG : 1f;
            float prop = _flight != null ? _flight.PropRpm : 0f;
            bool ramp = _ramp != null && _ramp.IsOpen;
            bool stall = _flight != null && _flight.StallWarn;
            bool air = _flight != null && _flight.Airborne;
            string pwr = _flight != null ? _flight.PowerName : "—";

            float colX = px + Border + 10f;
            float gy = py + 14f;

            // Dials are 105 px apart (96 + 9), so the attitude ball sits at colX + 315 and ends at
            // colX + 411.
            float gx1 = colX;
            float gx2 = gx1 + GaugeSize + GaugeGap;
            float gx3 = gx2 + GaugeSize + GaugeGap;
            float gx4 = gx3 + GaugeSize + GaugeGap;

            float vmoKmh = 601.2f;
            // The airspeed ticks turn red once IAS exceeds 0.92 × 601.2 ≈ 553.1 km/h.
            DrawNumberGauge(gx1, gy, ias, AirspeedTicks, "km/h", ias > vmoKmh * 0.92f);
            DrawNumberGauge(gx2, gy, alt, AltTicks, "ALT m", false);
            // The redline flag only recolours ticks at ratio ≥ 0.88, which on the -30..30 scale is
            // the climb end from about +22.8 m/s.
            DrawNumberGauge(gx3, gy, vs, VsTicks, "V/S", Mathf.Abs(vs) > 22f);
            DrawAttitude(gx4, gy, pitch, roll);

            // The readout strip sits 4 px under the dials and is 48 px tall, split into two rows
            // of six cells.
            float readoutY = gy + GaugeSize + 4f;
            float readoutW = 460f;
            DrawReadoutStrip(colX, readoutY, readoutW, ias, alt, vs, gs, hdg, pitch, roll, aoa, beta, gLoad, thr, prop);

            // The 1 px divider sits 4 px left of the status column and is inset 10 px at top and
            // bottom.
            float dividerX = px + PanelW - StatusColW - Border - 4f;
            GUI.DrawTexture(new Rect(dividerX, py + 10f, 1f, PanelH - 20f), _divider);

            DrawStatusPanel(px + PanelW - StatusColW - Border, py + Border + 10f,
                ramp, stall, air, pwr);

            if (stall)
            {
                // Time.time*4 % 1 runs through one cycle every 0.25 s; the text is bright for the
                // part above 0.45, about 55% of each cycle, and dim otherwise.
                _warn.normal.textColor = Time.time * 4f % 1f > 0.45f
                    ? new Color(1f, 0.28f, 0.16f)
                    : new Color(0.55f, 0.12f, 0.08f);
                // The STALL text is centred over the altitude dial, just inside the top border.
                GUI.Label(new Rect(gx2, py + Border, GaugeSize, 14f), "STALL", _warn);
            }

            DrawFlyHint(px, py);

            GUI.matrix = prevMatrix;
        }

        private static float Snap(float v)
        {
            return Mathf.Round(v);
        }

        /// <summary>
        /// Chooses a control hint in priority order: airborne, parking brake set, engine off,
        /// rotate cue, default; the engine-off text and the default text are the same.
        /// </summary>
        private void DrawFlyHint(float px, float py)
        {
            bool air = _flight != null && _flight.Airborne;
            bool climb = _flight != null && _flight.RotateCue;
            string text;
            if (air)
                text = "FLY: W/S speed   Shift/Ctrl climb   A/D bank   F/R turn   [Y] gear   [K] ramp   [U] AP";
            else if (_controller != null && _controller.ParkingBrake)
                text = "Parking brake [P] — release before takeoff";
            else if (_controller != null && !_controller.EngineOn)
                text = "TAKEOFF: [J] [H] T/O  hold W  then Shift   [Y] gear   [K] ramp   [U] AP";
            else if (climb)
                text = "Shift — climb";
            else
                text = "TAKEOFF: [J] [H] T/O  hold W  then Shift   [Y] gear   [K] ramp   [U] AP";
            // Full-width bar 3 px below the panel.
            Rect r = new Rect(px, py + PanelH + 3f, PanelW, 16f);
            GUI.DrawTexture(r, _statusBg);
            _tiny.alignment = TextAnchor.MiddleCenter;
            // The amber colour follows RotateCue even when an earlier branch chose the text; _tiny
            // is a shared style, so alignment and colour are set on every call.
            _tiny.normal.textColor = climb ? new Color(1f, 0.82f, 0.25f) : new Color(0.78f, 0.8f, 0.72f);
            GUI.Label(r, text, _tiny);
        }

        /// <summary>
        /// Later draws cover earlier ones: a dark border over the full rect, a background inset by
        /// Border, a 2 px highlight strip along the top, a translucent inner panel inset another 2
        /// px, then four corner bolts.
        /// </summary>
        private void DrawPanelFrame(float px, float py)
        {
            GUI.DrawTexture(new Rect(px, py, PanelW, PanelH), _frameBorder);
            GUI.DrawTexture(new Rect(px + Border, py + Border, PanelW - 2 * Border, PanelH - 2 * Border), _panelBg);
            GUI.DrawTexture(new Rect(px + Border, py + Border, PanelW - 2 * Border, Border), _frameHighlight);
            float iw = PanelW - 2 * (Border + 2f);
            float ih = PanelH - 2 * (Border + 2f);
            GUI.DrawTexture(new Rect(px + Border + 2f, py + Border + 2f, iw, ih), _panelInner);

            float inset = BoltInset;
            DrawBolt(px + inset, py + inset);
            // Right and bottom bolts subtract BoltSize so their far edges, not their origins, sit
            // 5 px from the panel edge.
            DrawBolt(px + PanelW - inset - BoltSize, py + inset);
            DrawBolt(px + inset, py + PanelH - inset - BoltSize);
            DrawBolt(px + PanelW - inset - BoltSize, py + PanelH - inset - BoltSize);
        }

        private void DrawBolt(float x, float y)
        {
            GUI.DrawTexture(new Rect(x, y, BoltSize, BoltSize), _boltHead);
        }

        /// <summary>
        /// Layers the gauge face, the baked sky and ground ball, a fixed wing bar, a centre dot and
        /// a short upward pointer; only the baked layer moves with pitch and roll.
        /// </summary>
        private void DrawAttitude(float x, float y, float pitchDeg, float rollDeg)
        {
            float s = AttitudeSize;
            float cx = x + s * 0.5f;
            float cy = y + s * 0.5f;
            // r = 0.36 × 96 ≈ 34.6 px, so the wing bar is about 38 px wide and the pointer about
            // 6.2 px tall.
            float r = s * 0.36f;

            GUI.DrawTexture(new Rect(x, y, s, s), _gaugeFace);
            EnsureAttitudeBake(pitchDeg, rollDeg);
            if (_attBake != null)
                GUI.DrawTexture(new Rect(x, y, s, s), _attBake);
            GUI.DrawTexture(new Rect(cx - r * 0.55f, cy - 1f, r * 1.1f, 2f), _wingBar);
            GUI.DrawTexture(new Rect(cx - 4f, cy - 4f, 8f, 8f), _hubCenter);
            GUI.DrawTexture(new Rect(cx - 1f, cy - r * 0.18f, 2f, r * 0.18f), _wingBar);
            GUI.Label(new Rect(cx - 20f, y + s * 0.74f, 40f, 12f), "ATT", _gaugeUnitLabel);
        }

        /// <summary>
        /// Pitch and roll are quantised to 0.5° before comparing, so tiny changes reuse the cached
        /// texture; e.g. 3.3° becomes round(6.6)/2 = 3.5°.
        /// </summary>
        private void EnsureAttitudeBake(float pitchDeg, float rollDeg)
        {
            float p = Mathf.Round(pitchDeg * 2f) * 0.5f;
            float r = Mathf.Round(rollDeg * 2f) * 0.5f;
            // Matches AttitudeSize, so one texel maps to one GUI pixel.
            int size = 96;

            if (_attBake != null && Mathf.Abs(p - _attBakePitch) < 0.01f && Mathf.Abs(r - _attBakeRoll) < 0.01f)
                return;

            // Texture and buffer are created only when missing or when the size differs; otherwise
            // both are overwritten in place.
            if (_attBake == null || _attBake.width != size)
            {
                if (_attBake != null)
                    Destroy(_attBake);
                _attBake = new Texture2D(size, size, TextureFormat.RGBA32, false);
                _attBake.filterMode = FilterMode.Bilinear;
                _attBake.wrapMode = TextureWrapMode.Clamp;
                _attBake.name = "c130_att_bake";
                _attPix = new Color32[size * size];
            }

            float center = size * 0.5f;
            float cx = center;
            float cy = center;
            // The ball radius is 0.40 × 96 = 38.4 px; texels outside it stay transparent so the
            // gauge face shows through.
            float horizonR = size * 0.40f;
            float horizonR2 = horizonR * horizonR;
            // Pitch is clamped to ±22°, and 22° moves the horizon 0.72 × 38.4 ≈ 27.6 px; e.g. 11°
            // gives about 13.8 px.
            float clampedPitch = Mathf.Clamp(p, -22f, 22f);
            float pitchOff = (clampedPitch / 22f) * (horizonR * 0.72f);
            // Roll is negated before the rotation below, which sets the direction the horizon
            // tilts.
            float rollRad = -r * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rollRad);
            float sin = Mathf.Sin(rollRad);

            Color32 sky = new Color32(46, 107, 184, 255);
            Color32 ground = new Color32(107, 82, 36, 255);
            Color32 line = new Color32(242, 242, 230, 255);
            Color32 clear = new Color32(0, 0, 0, 0);
            Color32 pitchCol = new Color32(220, 220, 210, 200);

            int i = 0;
            for (int j = 0; j < size; j++)
            {
                for (int k = 0; k < size; k++, i++)
                {
                    float dx = k - cx;
                    // j counts texture rows upward from the bottom, so dy grows toward the bottom
                    // of the drawn image; with no roll, rows above pitchOff are sky, and nose-up
                    // pitch pushes the horizon down.
                    float dy = cy - j;
                    float r2 = dx * dx + dy * dy;
                    if (r2 > horizonR2)
                    {
                        _attPix[i] = clear;
                        continue;
                    }
                    // Rotates the texel offset into the horizon's frame, so that ry measures
                    // distance across the tilted horizon and rx distance along it.
                    float rx = dx * cos - dy * sin;
                    float ry = dx * sin + dy * cos;
                    float hl = ry - pitchOff;
                    // A band about 2.2 px wide either side of the offset becomes the horizon line;
                    // the rest splits into sky and ground by sign.
                    if (Mathf.Abs(ry - pitchOff) < 1.1f)
                        _attPix[i] = line;
                    else if (hl < 0f)
                        _attPix[i] = sky;
                    else
                        _attPix[i] = ground;

                    // Ladder bars at ±10° and ±20° use the same scale as the pitch offset (10° ≈
                    // 12.6 px); ±20° bars are wider (0.42r) than ±10° bars (0.26r), and they
                    // overwrite the fill because they are tested after it.
                    for (int ladder = -20; ladder <= 20; ladder += 10)
                    {
                        if (ladder == 0) continue;
                        float ly = pitchOff - (ladder / 22f) * (horizonR * 0.72f);
                        float halfW = (ladder % 20 == 0) ? horizonR * 0.42f : horizonR * 0.26f;
                        if (Mathf.Abs(ry - ly) < 0.9f && Mathf.Abs(rx) < halfW * 0.5f)
                            _attPix[i] = pitchCol;
                    }
                }
            }

            // Uploads the whole buffer in one call; Apply(false) skips mipmaps, since the texture
            // was created without them.
            _attBake.SetPixels32(_attPix);
            _attBake.Apply(false);
            // Stores the quantised values that the early-return check compares against.
            _attBakePitch = p;
            _attBakeRoll = r;
        }

        /// <summary>
        /// Draws a dial and puts its unit caption 72% of the way down the face.
        /// </summary>
        private void DrawNumberGauge(float x, float y, float value, int[] ticks, string unit, bool redline)
        {
            DrawGauge(x, y, value, ticks, redline);
            float cx = x + GaugeSize * 0.5f;
            float unitY = y + GaugeSize * 0.72f;
            GUI.Label(new Rect(cx - 24f, unitY, 48f, 12f), unit, _gaugeUnitLabel);
        }

        /// <summary>
        /// Draws labels and ticks before the needle so that the needle and hub end up on top; min
        /// and max come from the first and last tick.
        /// </summary>
        private void DrawGauge(float x, float y, float value, int[] ticks, bool redlineTicks)
        {
            Rect g = new Rect(x, y, GaugeSize, GaugeSize);
            GUI.DrawTexture(g, _gaugeFace);

            float cx = g.center.x;
            float cy = g.center.y;
            int min = ticks[0];
            int max = ticks[ticks.Length - 1];

            DrawGaugeLabels(cx, cy, min, max, ticks);
            DrawGaugeTicks(cx, cy, min, max, ticks, redlineTicks);

            // Out-of-range values peg the needle at one end; e.g. 700 km/h on the 0–600 airspeed
            // scale clamps to ratio 1, which is -45°.
            float ratio = Mathf.Clamp01((value - min) / (max - min));
            float angle = ValueToAngle(ratio);
            DrawNeedle(cx, cy, angle, GaugeSize * 0.28f);
        }

        /// <summary>
        /// Places each tick's number on a ring of radius 0.34 × 96 ≈ 32.6 px; the sine is
        /// subtracted because GUI y grows downward.
        /// </summary>
        private void DrawGaugeLabels(float cx, float cy, int min, int max, int[] ticks)
        {
            int range = max - min;
            if (range <= 0) return;

            float labelR = GaugeSize * LabelRingRadius;
            foreach (int tick in ticks)
            {
                float ratio = (tick - min) / (float)range;
                float angle = ValueToAngle(ratio) * Mathf.Deg2Rad;
                float lx = cx + Mathf.Cos(angle) * labelR;
                float ly = cy - Mathf.Sin(angle) * labelR;
                string t = tick.ToString();
                // Three-character labels such as "150" or "-30" get the wider 28 px box.
                float w = t.Length > 2 ? 28f : 22f;
                GUI.Label(new Rect(lx - w * 0.5f, ly - 7f, w, 14f), t, _tickLabel);
            }
        }

        /// <summary>
        /// Ratio 0 maps to 225° (lower left), 0.5 to 90° (straight up) and 1 to -45° (lower right),
        /// a 270° clockwise sweep in maths-angle convention.
        /// </summary>
        private static float ValueToAngle(float ratio)
        {
            return Mathf.Lerp(225f, -45f, ratio);
        }

        /// <summary>
        /// Minor positions use integer division at quarter points, e.g. the airspeed segment 0–150
        /// gives 37, 75 and 112; with the redline flag set, any tick at ratio ≥ 0.88 (528+ km/h on
        /// airspeed) turns red.
        /// </summary>
        private void DrawGaugeTicks(float cx, float cy, int min, int max, int[] majors, bool redlineTicks)
        {
            int range = max - min;
            // A zero or negative range would divide by zero below, so nothing is drawn in that
            // case.
            if (range <= 0) return;

            for (int seg = 0; seg < majors.Length - 1; seg++)
            {
                int from = majors[seg];
                int span = majors[seg + 1] - from;
                for (int minor = 1; minor <= MinorsPerSegment; minor++)
                {
                    int tick = from + span * minor / (MinorsPerSegment + 1);
                    float ratio = (tick - min) / (float)range;
                    DrawTickMark(cx, cy, ratio, false, redlineTicks && ratio >= 0.88f);
                }
            }

            // Major ticks are drawn after minor ticks so they sit on top.
            foreach (int tick in majors)
            {
                float ratio = (tick - min) / (float)range;
                DrawTickMark(cx, cy, ratio, true, redlineTicks && ratio >= 0.88f);
            }
        }

        /// <summary>
        /// Places a short bar centred at the tick's mid radius and rotates it about that centre by
        /// 90° − angle, so a vertical bar lines up with the radius; e.g. at 90° no rotation is
        /// needed.
        /// </summary>
        private void DrawTickMark(float cx, float cy, float ratio, bool major, bool red)
        {
            float angleDeg = ValueToAngle(ratio);
            float rad = angleDeg * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad);
            float sin = Mathf.Sin(rad);
            float R = GaugeSize;
            float outerR = R * (major ? TickOuterMajor : TickOuterMinor);
            float innerR = R * (major ? TickInnerMajor : TickInnerMinor);
            // Tick length is about 5.4 px for a major (0.056 × 96) and 2.3 px for a minor (0.024 ×
            // 96).
            float tw = outerR - innerR;
            float midR = (outerR + innerR) * 0.5f;
            float mx = cx + cos * midR;
            float my = cy - sin * midR;

            Texture2D tex = red ? _tickRed : (major ? _tickMajor : _tickMinor);
            Vector2 pivot = new Vector2(mx, my);
            // The rotation applies to GUI.matrix, so it is restored right after this single draw
            // to keep it from affecting later draws.
            Matrix4x4 prevMatrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(-angleDeg + 90f, pivot);
            float w = major ? 2f : 1f;
            GUI.DrawTexture(new Rect(mx - w * 0.5f, my - tw * 0.5f, w, tw), tex);
            GUI.matrix = prevMatrix;
        }

        /// <summary>
        /// The needle is a bar rising from the centre, rotated about the centre like the ticks; the
        /// hub is drawn after the matrix is restored so it stays unrotated over the needle's root.
        /// </summary>
        private void DrawNeedle(float cx, float cy, float angleDeg, float length)
        {
            Vector2 pivot = new Vector2(cx, cy);
            Matrix4x4 prevMatrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(-angleDeg + 90f, pivot);
            GUI.DrawTexture(new Rect(cx - 1.25f, cy - length, 2.5f, length), _needleTex);
            GUI.matrix = prevMatrix;
            GUI.DrawTexture(new Rect(cx - 4f, cy - 4f, 8f, 8f), _hubCenter);
            GUI.DrawTexture(new Rect(cx - 6f, cy - 6f, 12f, 12f), _hubRing);
        }

        /// <summary>
        /// The "+0.0;-0.0" formats always show a sign and one decimal, and "000" pads heading to
        /// three digits, e.g. 7 → "007°".
        /// </summary>
        private void DrawReadoutStrip(float x, float y, float w,
            float ias, float alt, float vs, float gs, int hdg,
            float pitch, float roll, float aoa, float beta, float gLoad, float thr, float prop)
        {
            GUI.DrawTexture(new Rect(x, y, w, 48f), _digitBg);
            // 460 / 6 ≈ 76.7 px per cell.
            float col = w / 6f;
            DrawCell(x + col * 0f, y, col, "IAS", $"{ias:0}", "km/h");
            DrawCell(x + col * 1f, y, col, "ALT", $"{alt:0}", "m");
            DrawCell(x + col * 2f, y, col, "V/S", $"{vs:+0.0;-0.0}", "m/s");
            DrawCell(x + col * 3f, y, col, "GS", $"{gs:0}", "km/h");
            DrawCell(x + col * 4f, y, col, "HDG", $"{hdg:000}°", "");
            DrawCell(x + col * 5f, y, col, "G", $"{gLoad:0.0}", "");

            float row2 = y + 24f;
            DrawCell(x + col * 0f, row2, col, "PITCH", $"{pitch:+0.0;-0.0}°", "");
            DrawCell(x + col * 1f, row2, col, "BANK", $"{roll:+0.0;-0.0}°", "");
            DrawCell(x + col * 2f, row2, col, "AoA", $"{aoa:+0.0;-0.0}°", "");
            DrawCell(x + col * 3f, row2, col, "SLIP", $"{beta:+0.0;-0.0}°", "");
            DrawCell(x + col * 4f, row2, col, "THR", $"{thr:0}%", "");
            DrawCell(x + col * 5f, row2, col, "PROP", $"{prop:0}", "");
        }

        /// <summary>
        /// Puts the tag on the top line and the value below it in the left 62% of the cell; the
        /// unit is right-aligned in an overlapping right part and is skipped when empty; styles are
        /// shared, so alignments are set on every call.
        /// </summary>
        private void DrawCell(float x, float y, float w, string tag, string value, string unit)
        {
            _infoLabel.alignment = TextAnchor.MiddleLeft;
            GUI.Label(new Rect(x + 4f, y, w - 8f, 11f), tag, _infoLabel);
            _readoutSm.alignment = TextAnchor.MiddleLeft;
            GUI.Label(new Rect(x + 4f, y + 10f, w * 0.62f, 14f), value, _readoutSm);
            if (!string.IsNullOrEmpty(unit))
            {
                _unitLabel.alignment = TextAnchor.MiddleRight;
                GUI.Label(new Rect(x + w * 0.55f, y + 11f, w * 0.42f - 4f, 12f), unit, _unitLabel);
            }
        }

        /// <summary>
        /// Stacks ten state lamps and four flashing warnings 13.5 px apart, then a power line; the
        /// background is 248 − 4 − 20 = 224 px tall.
        /// </summary>
        private void DrawStatusPanel(float x, float y, bool ramp, bool stall, bool air, string pwr)
        {
            float pw = StatusColW - 8f;
            float h = PanelH - Border * 2 - 20f;
            GUI.DrawTexture(new Rect(x, y, pw, h), _statusBg);

            float ix = x + 6f;
            // The gear component is looked up again lazily if Initialize did not find it.
            if (_gear == null) _gear = GetComponent<C130Gear>();
            // With no gear component, the GEAR lamp reads as down.
            bool gear = _gear == null || _gear.Down;
            bool gearUp = _gear != null && _gear.Retracted;
            bool engine = _controller != null && _controller.EngineOn;
            bool nav = _controller != null && _controller.LightsOn;
            bool park = _controller != null && _controller.ParkingBrake;
            // Weight-on-wheels is shown only when the controller reports ground contact and the
            // flight model is not airborne.
            bool wow = _controller != null && _controller.IsOnGround() && !air;
            // Overspeed trips above 158.65 m/s (≈ 571 km/h); bank uses C130Config.AlertBankDeg and
            // pitch uses 18°.
            bool over = (_flight != null ? _flight.AirspeedMs : 0f) > 158.65f;
            bool bank = Mathf.Abs(_flight != null ? _flight.RollDeg : 0f) > C130Config.AlertBankDeg;
            bool pitch = Mathf.Abs(_flight != null ? _flight.PitchDeg : 0f) > 18f;

            float row = y + 4f;
            int i = 0;
            // Both local functions capture i and increment it, so the order of the calls below
            // sets the row order.
            void Lamp(string label, bool on, string hint, bool green)
            {
                DrawLamp(ix, row + LampRowH * i, label, on, hint, green);
                i++;
            }
            void Warn(string label, bool on)
            {
                DrawWarnLamp(ix, row + LampRowH * i, label, on);
                i++;
            }

            Lamp("ENG", engine, "J", engine);
            Lamp("NAV", nav, "L", nav);
            bool ap = _flight != null && _flight.Autopilot;
            Lamp("AP", ap, "U", ap);
            // AT mirrors the autopilot flag.
            Lamp("AT", ap, "", ap);
            Lamp("GEAR", gear, "Y", gear);
            Lamp("UP", gearUp, "", gearUp);
            Lamp("RAMP", ramp, "K", ramp);
            Lamp("AIR", air, "", air);
            Lamp("WOW", wow, "", wow);
            // Passing !park makes an engaged parking brake light amber instead of green.
            Lamp("PARK", park, "P", !park);
            Warn("STALL", stall);
            Warn("OVSPD", over);
            Warn("BANK", bank);
            Warn("PITCH", pitch);

            // With 14 rows the power line lands at y + 195; the Min keeps it at least 16 px above
            // the panel bottom if more rows are added.
            float pwrY = Mathf.Min(row + LampRowH * i + 2f, y + h - 16f);
            GUI.Label(new Rect(ix + 4f, pwrY, pw - 16f, 14f), "PWR " + pwr + "  [H]", _infoLabel);
        }

        /// <summary>
        /// A lamp that is off is grey; one that is on is green or amber, and the key hint is
        /// printed to its right when given.
        /// </summary>
        private void DrawLamp(float x, float y, string label, bool on, string hint, bool green)
        {
            GUI.DrawTexture(new Rect(x, y + 3f, LampDot, LampDot), on ? (green ? _dotGreen : _dotAmber) : _dotOff);
            GUI.Label(new Rect(x + 12f, y, 48f, LampRowH), label, _infoLabel);
            if (!string.IsNullOrEmpty(hint))
                GUI.Label(new Rect(x + 62f, y, 40f, LampRowH), hint, _unitLabel);
        }

        private void DrawWarnLamp(float x, float y, string label, bool on)
        {
            // The dot flashes red on the same 0.25 s cycle as the STALL text, while the "!!!" text
            // stays steady.
            bool flash = on && Time.time * 4f % 1f > 0.45f;
            GUI.DrawTexture(new Rect(x, y + 3f, LampDot, LampDot), flash ? _dotRed : _dotOff);
            GUI.Label(new Rect(x + 12f, y, 48f, LampRowH), label, _infoLabel);
            GUI.Label(new Rect(x + 62f, y, 40f, LampRowH), on ? "!!!" : "ok", _unitLabel);
        }

        private void InitStyles()
        {
            // The flag is set before the styles are built, so they are created at most once per
            // component.
            if (_stylesReady) return;
            _stylesReady = true;

            _tickLabel = new GUIStyle(GUI.skin.label)
            {
                fontSize = 9,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(0.92f, 0.93f, 0.9f) }
            };
            _gaugeUnitLabel = new GUIStyle(GUI.skin.label)
            {
                fontSize = 8,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(0.55f, 0.56f, 0.52f) }
            };
            _infoLabel = new GUIStyle(GUI.skin.label)
            {
                fontSize = 9,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = new Color(0.62f, 0.63f, 0.58f) }
            };
            _unitLabel = new GUIStyle(GUI.skin.label)
            {
                fontSize = 8,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = new Color(0.48f, 0.50f, 0.46f) }
            };
            _readout = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = new Color(0.15f, 0.95f, 0.38f) }
            };
            _readoutSm = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = new Color(0.15f, 0.95f, 0.38f) }
            };
            _warn = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            _tiny = new GUIStyle(GUI.skin.label)
            {
                fontSize = 9,
                wordWrap = false
            };
        }

        /// <summary>
        /// Flat colours use tiny textures that DrawTexture stretches to the target rect; round
        /// shapes are generated per pixel.
        /// </summary>
        private void GenerateTextures()
        {
            Color greenBright = new Color(0.12f, 0.92f, 0.36f);

            _panelBg = MakeSolid(4, 4, new Color(0.14f, 0.15f, 0.13f, 0.94f));
            _panelInner = MakeSolid(4, 4, new Color(0.10f, 0.11f, 0.10f, 0.50f));
            _frameBorder = MakeSolid(4, 4, new Color(0.04f, 0.04f, 0.04f, 0.98f));
            _frameHighlight = MakeSolid(4, 4, new Color(0.22f, 0.23f, 0.2f, 0.55f));
            _divider = MakeSolid(2, 4, new Color(0.03f, 0.03f, 0.03f, 0.90f));
            _statusBg = MakeSolid(4, 4, new Color(0.08f, 0.09f, 0.08f, 0.85f));

            _gaugeFace = MakeGaugeFace(128);
            _needleTex = MakeSolid(2, 4, greenBright);
            _tickMajor = MakeSolid(2, 4, new Color(0.88f, 0.89f, 0.84f));
            _tickMinor = MakeSolid(2, 4, new Color(0.62f, 0.63f, 0.58f, 0.95f));
            _tickRed = MakeSolid(2, 4, new Color(0.92f, 0.14f, 0.1f));
            _hubRing = MakeHubRing(14);
            _hubCenter = MakeCircle(12, greenBright);
            _dotGreen = MakeCircle(12, new Color(0.1f, 0.85f, 0.2f));
            _dotRed = MakeCircle(12, new Color(0.9f, 0.12f, 0.1f));
            _dotAmber = MakeCircle(12, new Color(0.95f, 0.62f, 0.08f));
            _dotOff = MakeCircle(12, new Color(0.28f, 0.28f, 0.25f));
            _digitBg = MakeSolid(4, 4, new Color(0.03f, 0.04f, 0.03f, 0.96f));
            _boltHead = MakeBoltHead(14);

            _skyTex = MakeSolid(4, 4, new Color(0.18f, 0.42f, 0.72f, 0.95f));
            _gndTex = MakeSolid(4, 4, new Color(0.42f, 0.32f, 0.14f, 0.95f));
            _horizonLine = MakeSolid(4, 2, new Color(0.95f, 0.95f, 0.90f, 0.95f));
            _wingBar = MakeSolid(4, 2, greenBright);
            _maskRing = MakeGaugeMask(128);
        }

        /// <summary>
        /// Dark outside 0.415 of the size, the same radius as the gauge face's inner dial, and
        /// clear inside.
        /// </summary>
        private static Texture2D MakeGaugeMask(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float c = size * 0.5f;
            float r = size * 0.415f;
            Color dark = new Color(0.06f, 0.07f, 0.06f, 1f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - c;
                    float dy = y - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    tex.SetPixel(x, y, d > r ? dark : Color.clear);
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// A lighter rim outside 0.32, a darker centre and a cross slot about 2.2 px wide whose
        /// arms reach 0.65 of the outer radius.
        /// </summary>
        private static Texture2D MakeBoltHead(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float c = size * 0.5f;
            float outer = size * 0.46f;
            float lip = size * 0.32f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - c;
                    float dy = y - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    if (d > outer)
                    {
                        tex.SetPixel(x, y, Color.clear);
                        continue;
                    }
                    Color col = d > lip
                        ? new Color(0.42f, 0.43f, 0.40f, 0.95f)
                        : new Color(0.28f, 0.29f, 0.27f, 0.95f);
                    if (Mathf.Abs(dx) < 1.1f && Mathf.Abs(dy) < outer * 0.65f)
                        col = new Color(0.12f, 0.12f, 0.11f, 0.95f);
                    if (Mathf.Abs(dy) < 1.1f && Mathf.Abs(dx) < outer * 0.65f)
                        col = new Color(0.12f, 0.12f, 0.11f, 0.95f);
                    tex.SetPixel(x, y, col);
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Only the annulus from 0.28 to 0.48 of the size is opaque, so the centre dot drawn
        /// beneath shows through the hole.
        /// </summary>
        private static Texture2D MakeHubRing(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float c = size * 0.5f;
            float outer = size * 0.48f;
            float inner = size * 0.28f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - c;
                    float dy = y - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    if (d > outer || d < inner * 0.52f)
                    {
                        tex.SetPixel(x, y, Color.clear);
                        continue;
                    }
                    tex.SetPixel(x, y, d > inner
                        ? new Color(0.55f, 0.56f, 0.52f, 0.98f)
                        : Color.clear);
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Three concentric bands: a bezel from 0.45 to 0.48, a ring from 0.415 to 0.45, and a dark
        /// dial inside.
        /// </summary>
        private static Texture2D MakeGaugeFace(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float c = size * 0.5f;
            float outer = size * 0.48f;
            float bezel = size * 0.45f;
            float inner = size * 0.415f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - c;
                    float dy = y - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    if (d > outer)
                        tex.SetPixel(x, y, Color.clear);
                    else if (d > bezel)
                        tex.SetPixel(x, y, new Color(0.36f, 0.37f, 0.34f, 0.96f));
                    else if (d > inner)
                        tex.SetPixel(x, y, new Color(0.22f, 0.23f, 0.20f, 0.96f));
                    else
                        tex.SetPixel(x, y, new Color(0.06f, 0.07f, 0.06f, 0.98f));
                }
            }
            tex.Apply();
            return tex;
        }

        private static Texture2D MakeSolid(int w, int h, Color col)
        {
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            Color[] pix = new Color[w * h];
            for (int i = 0; i < pix.Length; i++) pix[i] = col;
            tex.SetPixels(pix);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// A filled disc of radius 0.45 × size, used for the lamp dots and the needle hub.
        /// </summary>
        private static Texture2D MakeCircle(int size, Color col)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float c = size * 0.5f;
            float r = size * 0.45f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x - c, dy = y - c;
                    tex.SetPixel(x, y, Mathf.Sqrt(dx * dx + dy * dy) < r ? col : Color.clear);
                }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Generated textures are not released on their own, so they are destroyed here; _attBake
        /// is checked because it exists only after the first attitude draw.
        /// </summary>
        private void OnDestroy()
        {
            Destroy(_panelBg); Destroy(_panelInner); Destroy(_frameBorder); Destroy(_frameHighlight);
            Destroy(_divider); Destroy(_statusBg);
            Destroy(_gaugeFace); Destroy(_needleTex);
            Destroy(_tickMajor); Destroy(_tickMinor); Destroy(_tickRed);
            Destroy(_hubRing); Destroy(_hubCenter);
            Destroy(_dotGreen); Destroy(_dotRed); Destroy(_dotAmber); Destroy(_dotOff);
            Destroy(_digitBg); Destroy(_boltHead);
            Destroy(_skyTex); Destroy(_gndTex); Destroy(_horizonLine); Destroy(_wingBar);
            Destroy(_maskRing);
            if (_attBake != null) Destroy(_attBake);
        }
    }
}
