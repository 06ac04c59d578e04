/*
 * Draws the immediate-mode GUI overlays for the vehicle's crew. The gunner gets a side panel of
 * weapon rows, ammo or reload lines, range and arm state, plus an optional scope view with a black
 * border, a round vignette and a red crosshair; the commander gets a smaller panel, and the driver
 * a standalone smoke line. Every filled shape goes through Fill, which tints one shared white
 * texture, and textures and styles are built lazily and cached in static fields. Clicking any
 * smoke line sets a static flag that makes later draws capture the next key and pass it to
 * Plugin.SetSmokeGrenadeKey. The entry points use Unity's GUI calls, so they belong in OnGUI.
 */
using UnityEngine;

namespace HmmwvMod
{
    internal static class LavAdGunnerHud
    {
        /// <summary>
        /// Created by Ensure as a 2×2 white texture; Fill falls back to Texture2D.whiteTexture
        /// while it is still null.
        /// </summary>
        private static Texture2D _white;
        /// <summary>
        /// Built once at 512×512 by MakeScopeMask and reused on every optic draw.
        /// </summary>
        private static Texture2D _scopeMask;
        /// <summary>
        /// Font sizes come from Screen.height when each style is first built and are not rebuilt
        /// later; at 1080 pixels, title is 22, body 18 and tiny 15, while small screens hit the
        /// minimums of 16, 13 and 11.
        /// </summary>
        private static GUIStyle _title;
        private static GUIStyle _body;
        private static GUIStyle _tiny;
        /// <summary>
        /// Set by a click on a smoke line and cleared only inside TryCaptureRebind, by Escape or a
        /// captured key, so it persists across frames and across the driver and gunner views.
        /// </summary>
        private static bool _waitingRebind;

        /// <summary>True while the smoke key rebind box waits for a key.</summary>
        internal static bool IsRebindingSmoke
        {
            get { return _waitingRebind; }
        }

        /// <summary>
        /// Draws only the smoke line at the bottom-left, 196×44, starting 72 pixels above the
        /// screen bottom; at 1080 pixels high that is y = 1008.
        /// </summary>
        internal static void DrawDriverSmoke(int smokeAmmo, float smokeCdLeft, string smokeKey)
        {
            Ensure();
            EnsureStyles();
            DrawSmokeLine(new Rect(16f, Screen.height - 72f, 196f, 44f), smokeAmmo, smokeCdLeft, smokeKey);
        }

        /// <param name="weaponIndex">0 = GAU-12/U, 1 = FIM-92 Stinger, 2 = M2HB.</param>
        internal static void Draw(
            int weaponIndex,
            bool scope,
            bool armed,
            float pitchDeg,
            float fov,
            float rangeM,
            int heading,
            int gauAmmo,
            int stingerAmmo,
            float gauReloadLeft,
            float stingerReloadLeft,
            int smokeAmmo,
            float smokeCdLeft,
            string smokeKey,
            string weapon0Name = null,
            string weapon1Name = null,
            int mag0 = -1,
            int mag1 = -1,
            string optic0 = null,
            string optic1 = null,
            string weapon2Name = null,
            int ammo2 = -1,
            int mag2 = -1,
            float reload2 = 0f,
            string optic2 = null,
            int ammo1Stow = -1)
        {
            // Draw runs the optic first and the side panel second because GUI draws in call order,
            // so the panel lands on top of the black optic border.
            Ensure();
            if (scope)
            {
                DrawOptic(rangeM, heading, armed, weaponIndex, optic0, optic1, optic2);
            }

            DrawSidePanel(weaponIndex, scope, rangeM, armed,
                gauAmmo, stingerAmmo, gauReloadLeft, stingerReloadLeft,
                smokeAmmo, smokeCdLeft, smokeKey,
                weapon0Name, weapon1Name, mag0, mag1,
                weapon2Name, ammo2, mag2, reload2, ammo1Stow);
        }

        /// <summary>
        /// Reuses the gunner optic with weaponIndex 0, no optic names and armed false, so its label
        /// falls back to "GAU-12  SAFE"; the commander panel is drawn after it for the same
        /// layering reason.
        /// </summary>
        internal static void DrawCommander(bool scope, int heading, float rangeM,
            string weaponName = null, int ammo = -1, int mag = 0, float reloadLeft = 0f)
        {
            Ensure();
            if (scope)
            {
                DrawOptic(rangeM, heading, false, 0, null, null, null);
            }

            DrawCommanderPanel(scope, rangeM, heading, weaponName, ammo, mag, reloadLeft);
        }

        private static void DrawCommanderPanel(
            bool scope,
            float rangeM,
            int heading,
            string weaponName,
            int ammo,
            int mag,
            float reloadLeft)
        {
            // A null or empty name counts as no weapon, so the weapon row and ammo line are
            // skipped and the panel is made shorter.
            bool hasWpn = !string.IsNullOrEmpty(weaponName);
            // Height is 40% of the screen with a weapon and 28% without; width is 15% clamped to
            // 160–210. At 1920×1080 that gives 210 wide and 432 or 302.4 high, centred vertically
            // with a 14-pixel right margin.
            float panelH = Screen.height * (hasWpn ? 0.4f : 0.28f);
            float panelW = Mathf.Clamp(Screen.width * 0.15f, 160f, 210f);
            Rect panel = new Rect(
                Screen.width - panelW - 14f,
                (Screen.height - panelH) * 0.5f,
                panelW,
                panelH);

            Fill(panel, new Color(0.07f, 0.08f, 0.07f, 0.88f));
            Fill(new Rect(panel.x, panel.y, 4f, panel.height), new Color(0.55f, 0.42f, 0.12f, 0.95f));

            EnsureStyles();
            float pad = 12f;
            float y = panel.y + 10f;

            _title.normal.textColor = new Color(0.92f, 0.9f, 0.78f, 1f);
            GUI.Label(new Rect(panel.x + pad, y, panel.width - pad * 2f, 26f), "COMMANDER", _title);
            y += 34f;

            if (hasWpn)
            {
                DrawWeaponRow(new Rect(panel.x + pad, y, panel.width - pad * 2f, 36f), weaponName, true);
                y += 38f;
                // A negative ammo count hides the ammo line and switches the last hint from the
                // fire prompt to the CITV text.
                if (ammo >= 0)
                {
                    DrawAmmoLine(new Rect(panel.x + pad, y, panel.width - pad * 2f, 20f), ammo, mag, reloadLeft);
                    y += 28f;
                }
            }

            Fill(new Rect(panel.x + pad, y, panel.width - pad * 2f, 52f),
                new Color(0.04f, 0.05f, 0.04f, 0.95f));
            _tiny.normal.textColor = new Color(0.7f, 0.72f, 0.62f, 1f);
            GUI.Label(new Rect(panel.x + pad, y + 4f, panel.width - pad * 2f, 18f), "HEADING", _tiny);
            _title.normal.textColor = new Color(0.95f, 0.86f, 0.22f, 1f);
            // The "000" format pads to three digits, so a heading of 7 reads "007".
            GUI.Label(new Rect(panel.x + pad, y + 20f, panel.width - pad * 2f, 28f),
                heading.ToString("000"), _title);
            y += 62f;

            _tiny.normal.textColor = new Color(0.7f, 0.72f, 0.62f, 1f);
            GUI.Label(new Rect(panel.x + pad, y, panel.width - pad * 2f, 18f), FormatRange(rangeM), _tiny);
            y += 22f;
            GUI.Label(new Rect(panel.x + pad, y, panel.width - pad * 2f, 18f),
                scope ? "[Z] binoculars ON" : "[Z] binoculars", _tiny);
            y += 18f;
            GUI.Label(new Rect(panel.x + pad, y, panel.width - pad * 2f, 18f),
                hasWpn && ammo >= 0 ? "[LMB] fire  look 360°" : "CITV  look 360°", _tiny);
        }

        private static void DrawOptic(
            float rangeM,
            int heading,
            bool armed,
            int weaponIndex,
            string optic0 = null,
            string optic1 = null,
            string optic2 = null)
        {
            float cx = Screen.width * 0.5f;
            float cy = Screen.height * 0.5f;
            // The eyepiece is a square 1.02 screen heights wide, centred. At 1920×1080 its side is
            // 1101.6 and its x is 409.2, so black bars fill the left and right while y is −10.8,
            // which skips the top and bottom bars.
            float side = Screen.height * 1.02f;

            Rect eyepiece = new Rect(cx - side * 0.5f, cy - side * 0.5f, side, side);
            Color black = Color.black;

            // Each bar overlaps the eyepiece by one pixel so no gap shows at fractional edges; a
            // bar is skipped when the square already reaches past that screen edge.
            if (eyepiece.x > 0f)
                Fill(new Rect(0f, 0f, eyepiece.x + 1f, Screen.height), black);
            if (eyepiece.xMax < Screen.width)
                Fill(new Rect(eyepiece.xMax - 1f, 0f, Screen.width - eyepiece.xMax + 1f, Screen.height), black);
            if (eyepiece.y > 0f)
                Fill(new Rect(0f, 0f, Screen.width, eyepiece.y + 1f), black);
            if (eyepiece.yMax < Screen.height)
                Fill(new Rect(0f, eyepiece.yMax - 1f, Screen.width, Screen.height - eyepiece.yMax + 1f), black);

            // Stretched over the square, the mask's opaque corners and soft alpha ring turn the
            // square into a round view.
            if (_scopeMask != null)
            {
                GUI.DrawTexture(eyepiece, _scopeMask, ScaleMode.StretchToFill);
            }

            Color red = new Color(0.86f, 0.1f, 0.08f, 0.95f);
            // The crosshair is two 172-pixel lines of width 2 plus a thicker 16-pixel centre cross
            // of width 4, in fixed pixels that do not scale with resolution.
            DrawLine(new Vector2(cx, cy - 86f), new Vector2(cx, cy + 86f), 2f, red);
            DrawLine(new Vector2(cx - 86f, cy), new Vector2(cx + 86f, cy), 2f, red);
            DrawLine(new Vector2(cx - 8f, cy), new Vector2(cx + 8f, cy), 4f, red);
            DrawLine(new Vector2(cx, cy - 8f), new Vector2(cx, cy + 8f), 4f, red);

            EnsureStyles();
            _body.normal.textColor = red;
            _tiny.normal.textColor = red;
            // Scale is 1.0 at 1080 pixels high and about 0.667 at 720; only label sizes and
            // offsets from the bottom scale, while the left edge at x = 36 stays fixed.
            float hudScale = Screen.height / 1080f;
            GUI.Label(new Rect(cx - 80f, 18f, 160f, 22f * hudScale), heading.ToString("000"), _tiny);
            GUI.Label(new Rect(36f, Screen.height - 70f * hudScale, 280f * hudScale, 28f * hudScale), FormatRange(rangeM), _body);
            // Index 2 uses optic2 or "M2HB" and index 0 uses optic0 or "GAU-12"; any other index,
            // including out-of-range values, falls to optic1 or "STINGER".
            string hudLabel = weaponIndex == 2
                ? (string.IsNullOrEmpty(optic2) ? "M2HB" : optic2)
                : weaponIndex == 0
                    ? (string.IsNullOrEmpty(optic0) ? "GAU-12" : optic0)
                    : (string.IsNullOrEmpty(optic1) ? "STINGER" : optic1);
            GUI.Label(
                new Rect(36f, Screen.height - 44f * hudScale, 280f * hudScale, 24f * hudScale),
                hudLabel + (armed ? "  ARMED" : "  SAFE"), _tiny);
        }

        private static void DrawSidePanel(
            int weaponIndex,
            bool scope,
            float rangeM,
            bool armed,
            int gauAmmo,
            int stingerAmmo,
            float gauReloadLeft,
            float stingerReloadLeft,
            int smokeAmmo,
            float smokeCdLeft,
            string smokeKey,
            string weapon0Name = null,
            string weapon1Name = null,
            int mag0 = -1,
            int mag1 = -1,
            string weapon2Name = null,
            int ammo2 = -1,
            int mag2 = -1,
            float reload2 = 0f,
            int ammo1Stow = -1)
        {
            bool hasWpn3 = !string.IsNullOrEmpty(weapon2Name);
            // A named third weapon makes the panel 68% of screen height instead of 56%; width is
            // 16% clamped to 168–230, so at 1920 wide it is 230.
            float panelH = Screen.height * (hasWpn3 ? 0.68f : 0.56f);
            float panelW = Mathf.Clamp(Screen.width * 0.16f, 168f, 230f);
            Rect panel = new Rect(
                Screen.width - panelW - 14f,
                (Screen.height - panelH) * 0.5f,
                panelW,
                panelH);

            Fill(panel, new Color(0.07f, 0.08f, 0.07f, 0.88f));
            Fill(new Rect(panel.x, panel.y, 4f, panel.height), new Color(0.55f, 0.42f, 0.12f, 0.95f));

            EnsureStyles();
            float pad = 12f;
            float y = panel.y + 10f;

            _title.normal.textColor = new Color(0.92f, 0.9f, 0.78f, 1f);
            GUI.Label(new Rect(panel.x + pad, y, panel.width - pad * 2f, 26f), "WEAPONS", _title);
            y += 30f;

            // Row 0: GAU main gun.
            DrawWeaponRow(
                new Rect(panel.x + pad, y, panel.width - pad * 2f, 36f),
                string.IsNullOrEmpty(weapon0Name) ? "25 mm GAU-12/U" : weapon0Name,
                weaponIndex == 0);
            y += 38f;
            // A mag0 of zero or less shows GauReadyAmmo, 385, as the magazine size.
            DrawAmmoLine(new Rect(panel.x + pad, y, panel.width - pad * 2f, 20f),
                gauAmmo, mag0 > 0 ? mag0 : LavAdConfig.GauReadyAmmo, gauReloadLeft);
            y += 28f;

            // Row 1: Stinger.
            DrawWeaponRow(
                new Rect(panel.x + pad, y, panel.width - pad * 2f, 36f),
                string.IsNullOrEmpty(weapon1Name) ? "FIM-92 Stinger" : weapon1Name,
                weaponIndex == 1);
            y += 38f;
            // The Stinger row falls back to StingerReadyAmmo, 8. The stowed-round count appears
            // here only without a third weapon; with one, this row passes -1 and the count moves
            // to the third row.
            DrawAmmoLine(new Rect(panel.x + pad, y, panel.width - pad * 2f, 20f),
                stingerAmmo, mag1 > 0 ? mag1 : LavAdConfig.StingerReadyAmmo, stingerReloadLeft, hasWpn3 ? -1 : ammo1Stow);
            y += 28f;

            // Row 2 only when a third weapon is named.
            if (hasWpn3)
            {
                DrawWeaponRow(
                    new Rect(panel.x + pad, y, panel.width - pad * 2f, 36f),
                    weapon2Name,
                    weaponIndex == 2);
                y += 38f;
                // The third row's magazine falls back to 0 rather than to a config value.
                DrawAmmoLine(new Rect(panel.x + pad, y, panel.width - pad * 2f, 20f),
                    ammo2, mag2 > 0 ? mag2 : 0, reload2, ammo1Stow);
                y += 28f;
            }

            y += 8f;
            Fill(new Rect(panel.x + pad, y, panel.width - pad * 2f, 52f),
                new Color(0.04f, 0.05f, 0.04f, 0.95f));
            _body.normal.textColor = new Color(0.95f, 0.82f, 0.18f, 1f);
            GUI.Label(new Rect(panel.x + pad, y + 4f, panel.width - pad * 2f, 20f), "RANGE", _tiny);
            _title.normal.textColor = new Color(0.95f, 0.86f, 0.22f, 1f);
            GUI.Label(new Rect(panel.x + pad, y + 20f, panel.width - pad * 2f, 28f),
                FormatRange(rangeM), _title);
            y += 62f;

            // Armed shows red text, safe a muted grey.
            _tiny.normal.textColor = armed
                ? new Color(0.95f, 0.18f, 0.12f, 1f)
                : new Color(0.45f, 0.48f, 0.4f, 1f);
            GUI.Label(new Rect(panel.x + pad, y, panel.width - pad * 2f, 20f),
                armed ? "ARMED" : "SAFE", _tiny);
            y += 22f;
            _tiny.normal.textColor = new Color(0.7f, 0.72f, 0.62f, 1f);
            GUI.Label(new Rect(panel.x + pad, y, panel.width - pad * 2f, 18f), "[C] weapon", _tiny);
            y += 18f;
            GUI.Label(new Rect(panel.x + pad, y, panel.width - pad * 2f, 18f),
                scope ? "[Z] optic ON" : "[Z] optic", _tiny);
            y += 20f;

            // Drawn last so it sits at the panel bottom and receives the click that starts a
            // rebind.
            DrawSmokeLine(new Rect(panel.x + pad, y, panel.width - pad * 2f, 40f),
                smokeAmmo, smokeCdLeft, smokeKey);
        }

        /// <summary>
        /// A mouse press inside the box starts waiting for a key and consumes the event so no other
        /// control acts on it. While waiting, each call tries a capture and shows the prompt,
        /// returning early so count and cooldown stay hidden until the wait ends. A null or empty
        /// key name is shown as "G".
        /// </summary>
        private static void DrawSmokeLine(Rect r, int ammo, float cdLeft, string key)
        {
            string keyLabel = string.IsNullOrEmpty(key) ? "G" : key;
            Fill(r, new Color(0.12f, 0.13f, 0.11f, 0.92f));

            Event e = Event.current;
            if (e != null && e.type == EventType.MouseDown && r.Contains(e.mousePosition))
            {
                _waitingRebind = true;
                e.Use();
            }

            if (_waitingRebind)
            {
                TryCaptureRebind();
                _tiny.normal.textColor = new Color(0.95f, 0.86f, 0.22f, 1f);
                GUI.Label(new Rect(r.x + 6f, r.y + 2f, r.width - 12f, 18f), "SMOKE  press key", _tiny);
                GUI.Label(new Rect(r.x + 6f, r.y + 18f, r.width - 12f, 18f), "Esc cancel", _tiny);
                return;
            }

            // The cooldown shows only above 0.05 seconds and rounds to whole seconds, so 0.3 reads
            // "CD 0s" and 2.6 reads "CD 3s".
            if (cdLeft > 0.05f)
            {
                _tiny.normal.textColor = new Color(0.95f, 0.55f, 0.12f, 1f);
                GUI.Label(new Rect(r.x + 6f, r.y + 2f, r.width - 12f, 18f), "SMOKE", _tiny);
                GUI.Label(new Rect(r.x + 6f, r.y + 18f, r.width - 12f, 18f),
                    string.Format("{0}  CD {1:0}s  click=bind", ammo, cdLeft), _tiny);
                return;
            }

            _tiny.normal.textColor = ammo <= 0
                ? new Color(0.95f, 0.18f, 0.12f, 1f)
                : new Color(0.82f, 0.84f, 0.7f, 1f);
            GUI.Label(new Rect(r.x + 6f, r.y + 2f, r.width - 12f, 18f),
                string.Format("SMOKE  {0}/10", ammo), _tiny);
            GUI.Label(new Rect(r.x + 6f, r.y + 18f, r.width - 12f, 18f), "[" + keyLabel + "] grenade  click=bind", _tiny);
        }

        private static void TryCaptureRebind()
        {
            Event e = Event.current;
            // Only KeyDown events count; events with KeyCode.None, such as character-only key
            // events, are skipped and the wait goes on.
            if (e == null || e.type != EventType.KeyDown)
            {
                return;
            }

            if (e.keyCode == KeyCode.None)
            {
                return;
            }

            // Escape ends the wait without changing the binding.
            if (e.keyCode == KeyCode.Escape)
            {
                _waitingRebind = false;
                e.Use();
                return;
            }

            // Ignore mouse buttons.
            if (e.keyCode >= KeyCode.Mouse0 && e.keyCode <= KeyCode.Mouse6)
            {
                return;
            }

            // Saves the key, clears the flag and consumes the event so the same press is not
            // handled again by other GUI code this frame.
            Plugin.SetSmokeGrenadeKey(e.keyCode);
            _waitingRebind = false;
            e.Use();
        }

        private static void DrawAmmoLine(Rect r, int ammo, int mag, float reloadLeft, int stow = -1)
        {
            // A reload above 0.05 seconds replaces the ammo text with a one-decimal countdown, so
            // 10.96 reads "RELOAD  11.0s".
            if (reloadLeft > 0.05f)
            {
                _tiny.normal.textColor = new Color(0.95f, 0.55f, 0.12f, 1f);
                GUI.Label(r, string.Format("RELOAD  {0:0.0}s", reloadLeft), _tiny);
                return;
            }

            _tiny.normal.textColor = ammo <= 0
                ? new Color(0.95f, 0.18f, 0.12f, 1f)
                : new Color(0.82f, 0.84f, 0.7f, 1f);
            // Ammo of zero or less turns red; with ammo 120, mag 385 and no stow count the line
            // reads "120 / 385", and a stow of 40 appends "    40 rds".
            GUI.Label(r, stow >= 0
                ? string.Format("{0} / {1}    {2} rds", ammo, mag, stow)
                : string.Format("{0} / {1}", ammo, mag), _tiny);
        }

        private static void DrawWeaponRow(Rect r, string label, bool selected)
        {
            // The selected row gets a yellow fill with dark text; the others get a dark fill with
            // light text.
            Fill(r, selected
                ? new Color(0.72f, 0.68f, 0.12f, 0.95f)
                : new Color(0.14f, 0.15f, 0.13f, 0.92f));
            _body.normal.textColor = selected
                ? new Color(0.06f, 0.06f, 0.04f, 1f)
                : new Color(0.78f, 0.8f, 0.7f, 1f);
            GUI.Label(r, label, _body);
        }

        private static string FormatRange(float rangeM)
        {
            // Any range below 0.25, including zero and negatives, shows dashes. Other values are
            // capped at 9999 and rounded to whole metres, so 1234.6 reads "1235 m" and 12000 reads
            // "9999 m".
            if (rangeM < 0.25f)
            {
                return "---- m";
            }

            return Mathf.Clamp(rangeM, 0f, 9999f).ToString("0") + " m";
        }

        private static void Fill(Rect r, Color c)
        {
            // GUI.color tints every later GUI draw, so it is reset to white after the fill to keep
            // other draws untinted.
            GUI.color = c;
            GUI.DrawTexture(r, _white != null ? _white : Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        private static void DrawLine(Vector2 a, Vector2 b, float width, Color c)
        {
            Vector2 delta = b - a;
            float len = delta.magnitude;
            if (len < 0.4f)
            {
                return;
            }

            // The GUI matrix is rotated about the start point by the line's angle, then a
            // horizontal rect of the line's length is drawn and the matrix restored. A crosshair
            // arm from (cx, cy−86) to (cx, cy+86) has delta (0, 172), giving 90° and a 172-long
            // rect turned downward. Lines shorter than 0.4 pixels are skipped.
            float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
            Matrix4x4 prev = GUI.matrix;
            GUIUtility.RotateAroundPivot(angle, a);
            Fill(new Rect(a.x, a.y - width * 0.5f, len, width), c);
            GUI.matrix = prev;
        }

        private static void Ensure()
        {
            if (_white == null)
            {
                // HideAndDontSave keeps the texture out of the hierarchy and out of saves, and
                // stops it from being unloaded as an unused asset, so the static reference stays
                // valid.
                _white = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                _white.SetPixels(new[] { Color.white, Color.white, Color.white, Color.white });
                _white.Apply();
                _white.hideFlags = HideFlags.HideAndDontSave;
            }

            if (_scopeMask == null)
            {
                _scopeMask = MakeScopeMask(512);
            }

            EnsureStyles();
        }

        private static void EnsureStyles()
        {
            // Each style copies GUI.skin.label, which is only reachable during OnGUI, and is
            // created only while its field is null.
            if (_title == null)
            {
                _title = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.Max(16, Screen.height / 48)
                };
            }

            if (_body == null)
            {
                _body = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.Max(13, Screen.height / 60)
                };
            }

            if (_tiny == null)
            {
                _tiny = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.Max(11, Screen.height / 72)
                };
            }
        }

        private static Texture2D MakeScopeMask(int res)
        {
            Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // At 512, the centre is 255.5, the radius 251.9 and the fade start 242.7. Pixels
            // beyond the radius are opaque black, those inside the fade start are clear, and alpha
            // ramps linearly between, so a distance of 247.3 gets about 0.5.
            float cx = (res - 1) * 0.5f;
            float radius = res * 0.492f;
            float fade0 = radius - res * 0.018f;

            Color[] pixels = new Color[res * res];
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    float dx = x - cx;
                    float dy = y - cx;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    Color c;
                    if (d >= radius)
                    {
                        c = new Color(0f, 0f, 0f, 1f);
                    }
                    else if (d <= fade0)
                    {
                        c = new Color(0f, 0f, 0f, 0f);
                    }
                    else
                    {
                        float t = (d - fade0) / (radius - fade0);
                        c = new Color(0f, 0f, 0f, t);
                    }

                    pixels[y * res + x] = c;
                }
            }

            tex.SetPixels(pixels);
            // No mipmaps are built, and the pixel copy in CPU memory is released, so the texture
            // can no longer be read or edited after this call.
            tex.Apply(false, true);
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }
    }
}
