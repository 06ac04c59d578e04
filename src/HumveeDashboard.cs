/*
 * Draws a vehicle instrument panel with Unity's immediate-mode GUI, anchored to the bottom centre
 * of the screen. It is shown only while the local player sits in the driver seat, or, with no
 * seating component set, stands within 8 units of the vehicle. Initialize must run first: it
 * stores the controller that every readout is polled from and builds all textures in code. OnGUI
 * then lays out a framed panel holding an RPM dial and a speed dial side by side, a divider, and a
 * status column with a digital speed readout and indicator lamps. Labels, ticks and needles all
 * place themselves through ValueToAngle, so they stay aligned. OnDestroy releases the generated
 * textures.
 */
using UnityEngine;

namespace HmmwvMod;

/// <summary>
/// Instrument panel for HMMWV: twin gauges and status lamps.
/// Geometry constants at top — edit here to refine layout.
/// </summary>
internal class HumveeDashboard : MonoBehaviour
{
    // ── Layout (logical px) ──
    private const float PanelW = 498f;
    /// <summary>
    /// Base panel height; OnGUI adds 26 px for LAV-AD vehicles, and the divider and status column
    /// heights are derived from the adjusted value.
    /// </summary>
    private const float PanelH = 188f;
    private const float GaugeSize = 138f;
    private const float GaugeGap = 14f;
    private const float Border = 3f;
    private const float BoltSize = 12f;
    private const float BoltInset = 7f;
    /// <summary>
    /// Width of the right-hand status column; the divider and status panel are positioned by
    /// subtracting this from the panel's right edge.
    /// </summary>
    private const float StatusColW = 158f;
    private const float LampRowH = 20f;
    private const float LampDot = 10f;

    /// <summary>Label ring radius as a fraction of gauge size.</summary>
    private const float LabelRingRadius = 0.338f;

    /// <summary>Tick radial band as fractions of gauge size.</summary>
    private const float TickOuterMajor = 0.478f;
    /// <summary>
    /// Radial bands as fractions of the gauge size. On a 138 px gauge, major ticks run from about
    /// 57.7 to 66.0 px from the centre (8.3 px long) and minor ticks from about 61.8 to 65.4 px
    /// (3.6 px long).
    /// </summary>
    private const float TickInnerMajor = 0.418f;
    private const float TickOuterMinor = 0.474f;
    private const float TickInnerMinor = 0.448f;

    /// <summary>
    /// Ticks at or beyond 62% of the dial range are drawn red when a gauge is drawn with
    /// redlineTicks; on the 0..5 RPM scale that starts at 3.1.
    /// </summary>
    private const float RpmRedlineRatio = 0.62f;
    /// <summary>
    /// Minor ticks between each pair of adjacent majors, which splits each segment into five steps.
    /// </summary>
    private const int MinorsPerSegment = 4;

    /// <summary>
    /// Source of every reading (RPM, speed, lamp states); while it is null OnGUI draws nothing.
    /// </summary>
    private HumveeVehicleController _controller;
    /// <summary>
    /// Optional; when set, visibility depends on the driver seat instead of on distance.
    /// </summary>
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

    private GUIStyle _tickLabel;
    private GUIStyle _gaugeUnitLabel;
    private GUIStyle _speedDigit;
    private GUIStyle _infoLabel;
    private GUIStyle _speedUnitLabel;

    /// <summary>
    /// Guards InitStyles so the GUIStyle objects are built once, on the first frame the panel is
    /// actually drawn.
    /// </summary>
    private bool _stylesReady;

    /// <summary>
    /// Picks the on/off colour pair a status lamp uses in DrawStatusLamp.
    /// </summary>
    private enum LampKind { Normal, Engine, Warn, Brake }

    /// <summary>
    /// Textures are created here, outside OnGUI, so per-frame drawing only blits them.
    /// </summary>
    internal void Initialize(HumveeVehicleController controller)
    {
        _controller = controller;
        GenerateTextures();
    }

    /// <summary>
    /// Once a seating component is set, the proximity fallback in OnGUI is no longer used.
    /// </summary>
    internal void SetSeating(HumveeSeating seating)
    {
        _seating = seating;
    }

    /// <summary>
    /// Unity may call this several times per frame, once per GUI event, so it only reads state and
    /// draws.
    /// </summary>
    private void OnGUI()
    {
        if (_controller == null)
            return;

        Player player = Player.m_localPlayer;
        if (player == null)
            return;

        if (_seating != null && !_seating.IsLocalPlayerInDriverSeat())
            return;

        // Proximity fallback: without seating information, anyone within 8 world units of the
        // vehicle sees the panel.
        if (_seating == null)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
                return;
            if (Vector3.Distance(p.transform.position, _controller.transform.position) > 8f)
                return;
        }

        // Styles are built here because they copy GUI.skin.label, which is read from within OnGUI.
        InitStyles();

        // Centres the panel horizontally and leaves a GaugeGap margin at the bottom, e.g. on
        // 1920×1080: px = (1920 − 498) / 2 = 711, py = 1080 − 188 − 14 = 878.
        float px = Snap((Screen.width - PanelW) * 0.5f);
        float panelH = PanelH;
        if (LavAdConfig.IsLavAd(_controller.VehicleId))
            panelH += 26f;
        float py = Snap(Screen.height - panelH - GaugeGap);

        DrawPanelFrame(px, py, panelH);

        // Gauge area starts past the 3 px border and the 12 px bolt column. Its width of 312 px
        // holds two 138 px gauges plus a 14 px gap (290 px), so each side gets 11 px of margin.
        float contentX = Snap(px + Border + BoltSize);
        float contentW = 312f;
        float gaugesW = GaugeSize * 2f + GaugeGap;
        float gaugeY = Snap(py + 16f);
        float rpmX = Snap(contentX + (contentW - gaugesW) * 0.5f);
        float speedX = Snap(rpmX + GaugeSize + GaugeGap);

        // The RPM dial is scaled in thousands, so 2500 RPM becomes 2.5. That is half the 0..5
        // range, which points the needle straight up. With the engine off, the needle rests at 0
        // whatever RPM reports.
        float rpmK = _controller.EngineOn ? _controller.RPM / 1000f : 0f;
        DrawRpmGauge(rpmX, gaugeY, rpmK);
        DrawSpeedGauge(speedX, gaugeY, _controller.SpeedKmh);

        // The divider sits at px + 329, just right of where the gauge area ends (px + 327), and 4
        // px left of the status panel at px + 333.
        float divX = Snap(px + PanelW - StatusColW - Border - 8f);
        float divY = Snap(py + BoltSize);
        float divH = Snap(panelH - 24f);
        GUI.DrawTexture(new Rect(divX, divY, 2f, divH), _divider);

        DrawStatusPanel(Snap(px + PanelW - StatusColW - Border - 4f), Snap(py + 14f), panelH);
    }

    /// <summary>
    /// Rounds coordinates to whole pixels so neighbouring rects share exact edges.
    /// </summary>
    private static float Snap(float v) => Mathf.Round(v);

    /// <summary>
    /// Layers are drawn back to front. The full rect is filled with the dark border colour and the
    /// background is inset by Border over it. A 2 px highlight strip runs along the top, and a
    /// translucent inner rect sits another 2 px in. Bolts go in the four corners, 7 px from the
    /// edges.
    /// </summary>
    private void DrawPanelFrame(float px, float py, float panelH)
    {
        GUI.DrawTexture(new Rect(px, py, PanelW, panelH), _frameBorder);
        GUI.DrawTexture(new Rect(px + Border, py + Border, PanelW - Border * 2f, panelH - Border * 2f), _panelBg);
        GUI.DrawTexture(new Rect(px + Border, py + Border, PanelW - Border * 2f, 2f), _frameHighlight);
        GUI.DrawTexture(new Rect(px + Border + 2f, py + Border + 2f, PanelW - Border * 2 - 4f, panelH - Border * 2 - 4f), _panelInner);

        DrawBolt(Snap(px + BoltInset), Snap(py + BoltInset));
        DrawBolt(Snap(px + PanelW - BoltInset - BoltSize), Snap(py + BoltInset));
        DrawBolt(Snap(px + BoltInset), Snap(py + panelH - BoltInset - BoltSize));
        DrawBolt(Snap(px + PanelW - BoltInset - BoltSize), Snap(py + panelH - BoltInset - BoltSize));
    }

    private void DrawBolt(float x, float y)
    {
        GUI.DrawTexture(new Rect(x, y, BoltSize, BoltSize), _boltHead);
    }

    /// <summary>
    /// The "x1000" caption sits 72% of the way down the gauge, below the needle hub (about 99 px
    /// from the gauge top).
    /// </summary>
    private void DrawRpmGauge(float x, float y, float value)
    {
        DrawGauge(x, y, value, new[] { 0, 1, 2, 3, 4, 5 }, redlineTicks: true);

        float cx = Snap(x + GaugeSize * 0.5f);
        float bottomY = Snap(y + GaugeSize * 0.72f);
        GUI.Label(new Rect(cx - 24f, bottomY, 48f, 14f), "x1000", _gaugeUnitLabel);
    }

    private void DrawSpeedGauge(float x, float y, float value)
    {
        DrawGauge(x, y, value, new[] { 0, 20, 40, 60, 80, 100 }, redlineTicks: false);
    }

    /// <summary>
    /// Min and max come from the first and last entries of ticks, so the array must be ascending;
    /// labels and ticks are skipped when max ≤ min.
    /// </summary>
    private void DrawGauge(float x, float y, float value, int[] ticks, bool redlineTicks)
    {
        var body = new Rect(x, y, GaugeSize, GaugeSize);
        GUI.DrawTexture(body, _gaugeFace);

        float cx = Snap(body.center.x);
        float cy = Snap(body.center.y);
        int min = ticks[0];
        int max = ticks[ticks.Length - 1];

        DrawGaugeLabels(cx, cy, min, max, ticks);
        DrawGaugeTicks(cx, cy, min, max, ticks, redlineTicks);

        // Readings outside the scale pin the needle: 130 km/h on the 0..100 dial clamps to ratio
        // 1, and anything below the minimum clamps to 0.
        float ratio = Mathf.Clamp01((value - min) / (max - min));
        // Needle length is 30% of the gauge, about 41 px on 138 px.
        DrawNeedle(cx, cy, ValueToAngle(ratio), GaugeSize * 0.3f);
    }

    private void DrawGaugeLabels(float cx, float cy, int min, int max, int[] ticks)
    {
        int range = max - min;
        if (range <= 0)
            return;

        // Labels sit on a ring about 46.6 px from the centre. Screen y grows downward, which is
        // why the sine is subtracted. For example, tick 0 maps to 225°, which lands about 33 px
        // left of and 33 px below the centre.
        float labelR = GaugeSize * LabelRingRadius;
        for (int i = 0; i < ticks.Length; i++)
        {
            float ratio = (float)(ticks[i] - min) / range;
            float angleDeg = ValueToAngle(ratio);
            float rad = angleDeg * Mathf.Deg2Rad;
            float lx = Snap(cx + Mathf.Cos(rad) * labelR);
            float ly = Snap(cy - Mathf.Sin(rad) * labelR);
            string txt = ticks[i].ToString();
            // Three-character labels such as "100" get a wider box so they are not clipped.
            float w = txt.Length > 2 ? 32f : 24f;
            GUI.Label(new Rect(lx - w * 0.5f, ly - 9f, w, 18f), txt, _tickLabel);
        }
    }

    /// <summary>Gauge value 0..1 maps to dial start 225° → end -45° (clockwise, noon = 90°).</summary>
    private static float ValueToAngle(float ratio)
        => Mathf.Lerp(225f, -45f, ratio);

    /// <summary>
    /// Minor ticks are drawn first so the major ticks drawn afterwards sit on top.
    /// </summary>
    private void DrawGaugeTicks(float cx, float cy, int min, int max, int[] majors, bool redlineTicks)
    {
        int range = max - min;
        if (range <= 0)
            return;

        for (int s = 0; s < majors.Length - 1; s++)
        {
            int lo = majors[s];
            int hi = majors[s + 1];
            int span = hi - lo;
            for (int m = 1; m <= MinorsPerSegment; m++)
            {
                // Integer arithmetic places minors between majors; for the speed segment 20..40
                // this yields 24, 28, 32 and 36.
                int val = lo + span * m / (MinorsPerSegment + 1);
                float mr = (float)(val - min) / range;
                DrawTickMark(cx, cy, mr, major: false, red: redlineTicks && mr >= RpmRedlineRatio);
            }
        }

        for (int i = 0; i < majors.Length; i++)
        {
            float ratio = (float)(majors[i] - min) / range;
            // On the RPM dial the majors sit at ratios 0, 0.2, …, 1.0, so only 4 and 5 (0.8 and
            // 1.0) reach the 0.62 redline; 3 at 0.6 stays white.
            DrawTickMark(cx, cy, ratio, major: true, red: redlineTicks && ratio >= RpmRedlineRatio);
        }
    }

    /// <summary>
    /// Each tick is a thin vertical rect centred on the midpoint of its radial band, then rotated
    /// about that point so its long axis points at the dial centre.
    /// </summary>
    private void DrawTickMark(float cx, float cy, float ratio, bool major, bool red)
    {
        float angleDeg = ValueToAngle(ratio);
        float rad = angleDeg * Mathf.Deg2Rad;
        float cosT = Mathf.Cos(rad);
        float sinT = Mathf.Sin(rad);

        float outerR = GaugeSize * (major ? TickOuterMajor : TickOuterMinor);
        float innerR = GaugeSize * (major ? TickInnerMajor : TickInnerMinor);
        float len = outerR - innerR;
        float midR = (outerR + innerR) * 0.5f;
        float mx = cx + cosT * midR;
        float my = cy - sinT * midR;

        Texture2D tex = red ? _tickRed : major ? _tickMajor : _tickMinor;
        var pivot = new Vector2(mx, my);
        Matrix4x4 prev = GUI.matrix;
        // Rotating by 90 − angle aligns the vertical rect with the radius: at 90° (top) no
        // rotation is needed, and at 0° (right) it turns 90° to lie horizontal.
        GUIUtility.RotateAroundPivot(-angleDeg + 90f, pivot);
        float w = major ? 2f : 1f;
        GUI.DrawTexture(new Rect(mx - w * 0.5f, my - len * 0.5f, w, len), tex);
        // Restoring the saved matrix keeps this tick's rotation from affecting every later draw
        // call.
        GUI.matrix = prev;
    }

    /// <summary>
    /// Before rotation the needle rect points straight up from the centre, which is 90° on the
    /// dial, so the same 90 − angle rotation used for ticks turns it to angleDeg. The hub cap and
    /// then the ring are drawn unrotated on top of the needle's base.
    /// </summary>
    private void DrawNeedle(float cx, float cy, float angleDeg, float length)
    {
        var pivot = new Vector2(cx, cy);
        Matrix4x4 prev = GUI.matrix;
        GUIUtility.RotateAroundPivot(-angleDeg + 90f, pivot);
        GUI.DrawTexture(new Rect(cx - 1f, cy - length, 2f, length), _needleTex);
        GUI.matrix = prev;

        GUI.DrawTexture(new Rect(cx - 5f, cy - 5f, 10f, 10f), _hubCenter);
        GUI.DrawTexture(new Rect(cx - 7f, cy - 7f, 14f, 14f), _hubRing);
    }

    /// <summary>
    /// The background is panelH − 30 tall, so it grows with the LAV-AD panel. The digit box is 148
    /// − 16 = 132 px wide.
    /// </summary>
    private void DrawStatusPanel(float x, float y, float panelH)
    {
        float contentH = panelH - 30f;
        GUI.DrawTexture(new Rect(x, y, StatusColW - 10f, contentH), _statusBg);

        float infoX = Snap(x + 8f);
        float rowY = Snap(y + 8f);
        float dividerPad = 16f;
        float digitW = StatusColW - 10f - dividerPad;
        DrawSpeedBlock(infoX, rowY, digitW);

        float lampY = Snap(y + 44f);
        // Lamp rows start 44 px below the status top and are 20 px apart; the hint strings are
        // only drawn text, and nothing here reads input.
        DrawStatusLamp(infoX, lampY, "Lights", _controller.LightsOn, "[L]", LampKind.Normal);
        DrawStatusLamp(infoX, Snap(lampY + LampRowH), "Engine", _controller.EngineOn, "[J]", LampKind.Engine);
        DrawStatusLamp(infoX, Snap(lampY + LampRowH * 2), "Parking", _controller.ParkingBrake, "[P]", LampKind.Warn);
        DrawStatusLamp(infoX, Snap(lampY + LampRowH * 3), "Brake", _controller.IsBraking, "Spc", LampKind.Brake);

        if (!LavAdConfig.IsLavAd(_controller.VehicleId))
            return;

        // The Swim lamp is lit while the buoyancy component reports floating or armed, and stays
        // off if the vehicle has no such component.
        var buoy = _controller.GetComponent<LavAdBuoyancy>();
        bool swimOn = buoy != null && (buoy.IsFloating || buoy.SwimArmed);
        DrawStatusLamp(infoX, Snap(lampY + LampRowH * 4), "Swim", swimOn, "[Z]", LampKind.Normal);
    }

    /// <summary>
    /// PadLeft(3) keeps the readout width fixed: 7.4 km/h shows as "  7". The number box is 132 −
    /// 62 = 70 px wide on a 132 px block, leaving the right 44 px for "km/h".
    /// </summary>
    private void DrawSpeedBlock(float x, float y, float w)
    {
        GUI.DrawTexture(new Rect(x, y, w, 28f), _digitBg);
        string num = Mathf.RoundToInt(_controller.SpeedKmh).ToString().PadLeft(3);
        GUI.Label(new Rect(x + 6f, y + 3f, w - 44f - BoltSize - 6f, 22f), num, _speedDigit);
        GUI.Label(new Rect(x + w - 44f - 2f, y + 8f, 44f, 14f), "km/h", _speedUnitLabel);
    }

    private void DrawStatusLamp(float x, float y, string label, bool on, string hint, LampKind kind)
    {
        // The Engine lamp turns red when off rather than grey. Warn and Brake lamps glow amber
        // when on. Any other kind glows green when on, and every kind except Engine shows grey
        // when off.
        Texture2D dot = kind switch
        {
            LampKind.Engine => on ? _dotGreen : _dotRed,
            LampKind.Warn => on ? _dotAmber : _dotOff,
            LampKind.Brake => on ? _dotAmber : _dotOff,
            _ => on ? _dotGreen : _dotOff,
        };

        GUI.DrawTexture(new Rect(x, y + 5f, LampDot, LampDot), dot);
        GUI.Label(new Rect(x + 16f, y + 2f, 58f, LampRowH), label, _infoLabel);
        GUI.Label(new Rect(x + 88f, y + 2f, 40f, LampRowH), hint, _infoLabel);
    }

    /// <summary>
    /// The flag is set before the styles are built, so this runs only once per component.
    /// </summary>
    private void InitStyles()
    {
        if (_stylesReady)
            return;
        _stylesReady = true;

        _tickLabel = new GUIStyle(GUI.skin.label)
        {
            fontSize = 12,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = new Color(0.95f, 0.95f, 0.92f) }
        };

        _gaugeUnitLabel = new GUIStyle(GUI.skin.label)
        {
            fontSize = 9,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = new Color(0.55f, 0.56f, 0.52f) }
        };

        _speedDigit = new GUIStyle(GUI.skin.label)
        {
            fontSize = 17,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleRight,
            normal = { textColor = new Color(0f, 1f, 0.3f) }
        };

        _infoLabel = new GUIStyle(GUI.skin.label)
        {
            fontSize = 10,
            alignment = TextAnchor.MiddleLeft,
            normal = { textColor = new Color(0.68f, 0.68f, 0.65f) }
        };

        _speedUnitLabel = new GUIStyle(GUI.skin.label)
        {
            fontSize = 9,
            alignment = TextAnchor.MiddleLeft,
            normal = { textColor = new Color(0.55f, 0.55f, 0.52f) }
        };
    }

    /// <summary>
    /// Flat colours are 2×4 or 4×4 textures that DrawTexture stretches to each rect. The 128 px
    /// gauge face is scaled up to 138 px, and the 12 px lamp circles are drawn at 10 px.
    /// </summary>
    private void GenerateTextures()
    {
        _panelBg = MakeSolid(4, 4, new Color(0.14f, 0.15f, 0.13f, 0.94f));
        _panelInner = MakeSolid(4, 4, new Color(0.10f, 0.11f, 0.10f, 0.50f));
        _frameBorder = MakeSolid(4, 4, new Color(0.04f, 0.04f, 0.04f, 0.98f));
        _frameHighlight = MakeSolid(4, 4, new Color(0.22f, 0.23f, 0.20f, 0.55f));
        _divider = MakeSolid(2, 4, new Color(0.03f, 0.03f, 0.03f, 0.90f));
        _statusBg = MakeSolid(4, 4, new Color(0.08f, 0.09f, 0.08f, 0.85f));

        _gaugeFace = MakeGaugeFace(128);
        _needleTex = MakeSolid(2, 4, new Color(0.82f, 0.18f, 0.10f));
        _tickMajor = MakeSolid(2, 4, new Color(0.88f, 0.89f, 0.84f));
        _tickMinor = MakeSolid(2, 4, new Color(0.62f, 0.63f, 0.58f, 0.95f));
        _tickRed = MakeSolid(2, 4, new Color(0.92f, 0.14f, 0.10f));
        _hubRing = MakeHubRing(14);
        _hubCenter = MakeCircle(12, new Color(0.82f, 0.18f, 0.10f));

        _dotGreen = MakeCircle(12, new Color(0.10f, 0.85f, 0.20f));
        _dotRed = MakeCircle(12, new Color(0.90f, 0.12f, 0.10f));
        _dotAmber = MakeCircle(12, new Color(0.95f, 0.62f, 0.08f));
        _dotOff = MakeCircle(12, new Color(0.28f, 0.28f, 0.25f));

        _digitBg = MakeSolid(4, 4, new Color(0.03f, 0.04f, 0.03f, 0.96f));
        _boltHead = MakeBoltHead(14);
    }

    /// <summary>
    /// Pixels farther than 0.46 × size from the centre are transparent, a ring down to 0.32 × size
    /// is lighter, and the centre is darker. A dark cross slot overwrites both zones. At size 14
    /// that gives an outer radius of 6.44, an inner radius of 4.48, and slot arms about 2.2 px wide
    /// reaching 4.2 px from the centre.
    /// </summary>
    private static Texture2D MakeBoltHead(int size)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        float c = size * 0.5f;
        float outerR = size * 0.46f;
        float innerR = size * 0.32f;

        for (int py = 0; py < size; py++)
        {
            for (int px = 0; px < size; px++)
            {
                float dx = px - c;
                float dy = py - c;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                if (r > outerR)
                {
                    tex.SetPixel(px, py, Color.clear);
                    continue;
                }

                Color pixel = r > innerR
                    ? new Color(0.42f, 0.43f, 0.40f, 0.95f)
                    : new Color(0.28f, 0.29f, 0.27f, 0.95f);

                if (Mathf.Abs(dx) < 1.1f && Mathf.Abs(dy) < outerR * 0.65f)
                    pixel = new Color(0.12f, 0.12f, 0.11f, 0.95f);
                if (Mathf.Abs(dy) < 1.1f && Mathf.Abs(dx) < outerR * 0.65f)
                    pixel = new Color(0.12f, 0.12f, 0.11f, 0.95f);

                tex.SetPixel(px, py, pixel);
            }
        }

        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Only the band between innerR and outerR is opaque, both checks inside it render clear, and
    /// at size 14 that is 3.92 to 6.72 px. The red hub cap drawn beneath (radius 4.5 px on screen)
    /// shows through the hole.
    /// </summary>
    private static Texture2D MakeHubRing(int size)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        float c = size * 0.5f;
        float outerR = size * 0.48f;
        float innerR = size * 0.28f;

        for (int py = 0; py < size; py++)
        {
            for (int px = 0; px < size; px++)
            {
                float dx = px - c;
                float dy = py - c;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                if (r > outerR || r < innerR * 0.52f)
                    tex.SetPixel(px, py, Color.clear);
                else if (r > innerR)
                    tex.SetPixel(px, py, new Color(0.55f, 0.56f, 0.52f, 0.98f));
                else
                    tex.SetPixel(px, py, Color.clear);
            }
        }

        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Draws three concentric bands with transparency outside: bezel to 0.48, a mid ring to 0.45
    /// and a dark face inside 0.415. At 128 px those radii are 61.4, 57.6 and 53.1.
    /// </summary>
    private static Texture2D MakeGaugeFace(int size)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        float c = size * 0.5f;
        float bezelR = size * 0.48f;
        float innerRing = size * 0.45f;
        float faceR = size * 0.415f;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - c;
                float dy = y - c;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                if (r > bezelR)
                    tex.SetPixel(x, y, Color.clear);
                else if (r > innerRing)
                    tex.SetPixel(x, y, new Color(0.36f, 0.37f, 0.34f, 0.96f));
                else if (r > faceR)
                    tex.SetPixel(x, y, new Color(0.22f, 0.23f, 0.20f, 0.96f));
                else
                    tex.SetPixel(x, y, new Color(0.06f, 0.07f, 0.06f, 0.98f));
            }
        }

        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Fills every pixel with one colour in a single SetPixels call; Apply uploads the result so it
    /// can be drawn.
    /// </summary>
    private static Texture2D MakeSolid(int w, int h, Color col)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        var pixels = new Color[w * h];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = col;
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Pixels strictly inside 0.45 × size are filled and the rest are transparent, leaving a margin
    /// so edges are not cut off at the texture border.
    /// </summary>
    private static Texture2D MakeCircle(int size, Color col)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        float center = size * 0.5f;
        float r = size * 0.45f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - center;
                float dy = y - center;
                tex.SetPixel(x, y, Mathf.Sqrt(dx * dx + dy * dy) < r ? col : Color.clear);
            }
        }

        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Textures created at runtime are not freed with the component, so each generated texture is
    /// destroyed explicitly here.
    /// </summary>
    private void OnDestroy()
    {
        Destroy(_panelBg);
        Destroy(_panelInner);
        Destroy(_frameBorder);
        Destroy(_frameHighlight);
        Destroy(_divider);
        Destroy(_statusBg);
        Destroy(_gaugeFace);
        Destroy(_needleTex);
        Destroy(_tickMajor);
        Destroy(_tickMinor);
        Destroy(_tickRed);
        Destroy(_hubRing);
        Destroy(_hubCenter);
        Destroy(_dotGreen);
        Destroy(_dotRed);
        Destroy(_dotAmber);
        Destroy(_dotOff);
        Destroy(_digitBg);
        Destroy(_boltHead);
    }
}
