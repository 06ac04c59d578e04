/*
 * An IMGUI overlay that lets the local player browse the vehicle definitions exposed by
 * HumveeGarage, filter them by category chip and search text, preview the selected model on a
 * turntable, and spawn or despawn each type. Update opens and closes it through HumveeInput, and
 * it closes itself when the player is missing or seated. Every OnGUI event handles Escape, the
 * header drag, the left list (which rebuilds the visible-index list) and the right detail card.
 * Spawning closes the menu first and then hands the definition to VehiclePlacement, or straight to
 * HumveeSpawner when no placement component exists. Close clears focus and drag state, frees the
 * preview and relocks the cursor.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>Vehicle selection menu. Opens with F1.</summary>
    internal class HumveeGarageMenu : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy, so static readers such as PanelBottomY see null
        /// when no menu component is alive.
        /// </summary>
        internal static HumveeGarageMenu Instance { get; private set; }
        internal bool IsOpen { get { return _open; } }

        // ---- state ----
        private bool _open;
        /// <summary>
        /// Raw search text. BuildVisible trims and lowercases it on every GUI pass, and the
        /// TextField caps it at 40 characters. An empty value applies no text filter.
        /// </summary>
        private string _search = "";
        /// <summary>
        /// Styles and the white texture are built lazily on the first OnGUI call, because GUI.skin
        /// can only be read from inside OnGUI.
        /// </summary>
        private bool _stylesReady;
        /// <summary>
        /// Control name given to the TextField through SetNextControlName. Comparing it with
        /// GetNameOfFocusedControl drives SearchFocused and hides the placeholder hint.
        /// </summary>
        private const string SearchControl = "garage_search";

        /// <summary>
        /// A category is never stored on a definition. CategoryOf derives it from the id, and enum
        /// names double as chip labels and upper-cased row tags through ToString.
        /// </summary>
        private enum Category { All = 0, Wheeled = 1, Armored = 2, Tracked = 3, Air = 4 }

        /// <summary>
        /// Active filter chip. All skips the category test in BuildVisible, and every change resets
        /// _scroll to the top.
        /// </summary>
        private Category _category = Category.All;
        private Vector2 _scroll = Vector2.zero;
        /// <summary>
        /// True from a left press on the preview card until the matching MouseUp. While it is set,
        /// drag deltas spin the turntable.
        /// </summary>
        private bool _draggingPreview = false;

        /// <summary>
        /// Left-to-right order of the filter chips in DrawList.
        /// </summary>
        private static readonly Category[] Chips = {
            Category.All, Category.Wheeled, Category.Armored, Category.Tracked, Category.Air
        };

        // glyph per category
        private static string Glyph(Category c)
        {
            // Every case not listed, All included, falls through to the wheeled glyph.
            switch (c)
            {
                case Category.Air:     return "✈";  // airplane
                case Category.Tracked: return "▣";  // filled square (tank)
                case Category.Armored: return "◈";  // diamond in square
                default:               return "▭";  // empty square (wheeled)
            }
        }

        // tag colour per category
        private static Color TagColor(Category c)
        {
            // Wheeled, and anything unlisted, gets the green tag colour.
            switch (c)
            {
                case Category.Air:     return new Color(0.40f, 0.75f, 1.00f);
                case Category.Tracked: return new Color(1.00f, 0.38f, 0.32f);
                case Category.Armored: return new Color(1.00f, 0.68f, 0.25f);
                default:               return new Color(0.55f, 0.85f, 0.55f);
            }
        }
        /// <summary>
        /// Checks run in a fixed order and the first match wins, so an id that two configs both
        /// recognise takes the earlier category. Ids no config claims are Wheeled. A null def
        /// passes a null id to every check.
        /// </summary>
        private static Category CategoryOf(HumveeVehicleDef def)
        {
            string id = def != null ? def.Id : null;
            if (C130Config.IsC130(id)) return Category.Air;
            if (TrackedVehicleSetup.IsTracked(id)) return Category.Tracked;
            if (LavAdConfig.IsLavAd(id) || M1117Config.IsM1117(id) || CougarConfig.IsCougar(id))
                return Category.Armored;
            return Category.Wheeled; // everything else drives on wheels
        }

        // search results
        private readonly List<int> _visible = new List<int>(HumveeGarage.MaxVehicleTypes);

        // model turntable
        private readonly VehiclePreview _preview = new VehiclePreview();

        // ---- layout ----
        private const float PanelW = 900f, PanelH = 640f, Pad = 14f, LeftW = 500f, RowH = 54f;
        // Persistent offset the player sets by dragging the panel header. (0,0) = horizontally centred at
        // the top. Static so a closed menu reopens where the player put it.
        private static Vector2 _panelOffset = Vector2.zero;
        /// <summary>
        /// Set when a left press lands on the title bar and cleared on MouseUp or Close. MouseDrag
        /// moves the panel only while it is set.
        /// </summary>
        private bool _draggingPanel = false;

        // Panel rect honouring the player's drag offset, clamped so the title bar can never escape the screen.
        private static float PanelTop { get { return Mathf.Max(20f, (Screen.height - PanelH) * 0.42f); } }

        /// <summary>
        /// Worked case on a 1920x1080 screen with zero offset: x = (1920-900)/2 = 510, and PanelTop
        /// = max(20, (1080-640)*0.42) = 184.8. x is then clamped to [0,1020] and y to [0,440], so
        /// the whole panel stays on screen. When the screen is smaller than the panel, Max(0,…)
        /// collapses the range and pins that axis at 0.
        /// </summary>
        private static Rect PanelRect()
        {
            float x = (Screen.width - PanelW) * 0.5f + _panelOffset.x;
            float y = PanelTop + _panelOffset.y;
            x = Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width - PanelW));
            y = Mathf.Clamp(y, 0f, Mathf.Max(0f, Screen.height - PanelH));
            return new Rect(x, y, PanelW, PanelH);
        }

        // theme
        private static readonly Color Accent = new Color(1f, 0.80f, 0.16f, 1f);     // yellow — action + selection
        /// <summary>
        /// Ready, Spawned and Missing are the three status colours chosen by StatusColor for the
        /// row strips, and by the world-state box in DrawDetails.
        /// </summary>
        private static readonly Color Ready = new Color(0.30f, 0.80f, 0.36f, 1f);   // green — ready to spawn
        private static readonly Color Spawned = new Color(1f, 0.55f, 0.12f, 1f);    // orange — already in the world
        private static readonly Color Missing = new Color(0.85f, 0.22f, 0.22f, 1f); // red — can't spawn

        // ---- GUI ----
        private Texture2D _white;
        /// <summary>
        /// These styles are null until EnsureStyles runs on the first OnGUI pass, so they may only
        /// be used from drawing code.
        /// </summary>
        private GUIStyle _title, _version, _close, _searchStyle, _searchHint;
        private GUIStyle _chip, _chipOn;
        private GUIStyle _rowName, _rowSub, _rowIndex, _tag;
        private GUIStyle _btn, _btnAccent, _btnDanger;
        private GUIStyle _h1, _sub, _section, _statKey, _statVal, _small, _footer, _glyph;
        /// <summary>
        /// Clones the skin's label style with zero padding and margin, so text sits exactly in the
        /// given rect. Backgrounds are nulled so only Fill paints behind it, and the same colour is
        /// set for normal, hover and active. Word wrap is off and overflow is clipped. It reads
        /// GUI.skin, so it may only be called during OnGUI.
        /// </summary>
        internal static GUIStyle Gs(int size, Color color, FontStyle fs = FontStyle.Normal, TextAnchor a = TextAnchor.MiddleLeft)
        {
            GUIStyle g = new GUIStyle(GUI.skin.label);
            g.fontSize = size; g.fontStyle = fs; g.alignment = a; g.wordWrap = false;
            g.clipping = TextClipping.Clip;
            g.padding = new RectOffset(0, 0, 0, 0); g.margin = new RectOffset(0, 0, 0, 0);
            g.normal.textColor = color; g.hover.textColor = color; g.active.textColor = color;
            g.normal.background = null; g.hover.background = null; g.active.background = null;
            return g;
        }

        // ---- lifecycle ----
        private void Awake() { Instance = this; }

        /// <summary>
        /// Instance is cleared only while it still points here, so a newer menu that registered
        /// itself is not unset. The preview and the runtime-created white texture are released
        /// here.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            _preview.Dispose();
            if (_white != null) Destroy(_white);
        }

        /// <summary>
        /// While the menu is open, the cursor is forced free every frame and the turntable advances
        /// on unscaled time, so it keeps turning even if the game's time scale is zero. The menu
        /// closes itself once the player is gone or seated.
        /// </summary>
        private void Update()
        {
            if (_open)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                _preview.Tick(Time.unscaledDeltaTime); // model turntable
                if (Player.m_localPlayer == null || HumveeSeating.IsLocalPlayerSeatedNow()) Close();
            }

            // Typing into the search box must never toggle the menu.
            if (SearchFocused) return;

            // SearchFocused comes from the previous OnGUI pass, so a frame in which the search box
            // had focus never toggles the menu from here.
            if (HumveeInput.WasMenuPressed()) Toggle();
        }

        /// <summary>
        /// Guards run in order: no player, then seated, then an open menu closes. Opening cancels
        /// any pending placement, scans the garage before anything reads VehicleDefs, and keeps an
        /// existing selection.
        /// </summary>
        private void Toggle()
        {
            if (Player.m_localPlayer == null) { HumveeHud.Center("Enter the world first"); return; }
            if (HumveeSeating.IsLocalPlayerSeatedNow())
            { HumveeHud.Center("Cannot spawn while seated — exit the vehicle first [E]."); return; }
            if (_open) { Close(); return; }

            // ensure nothing stays queued to a target type while the player is choosing another vehicle
            VehiclePlacement.Instance?.Cancel();
            _open = true;
            HumveeGarage.EnsureScanned();
            // Only when nothing is selected does the first usable definition become the default.
            // Otherwise the previous choice survives reopening.
            if (!HumveeGarage.HasSelection) SelectFirstLoaded();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Resets every drag flag and the search focus, so a reopened menu does not resume a stale
        /// drag. Disposing the preview means the next DrawDetails call has to rebuild it through
        /// Show.
        /// </summary>
        private void Close()
        {
            _open = false;
            SearchFocused = false;
            _draggingPreview = false;
            _draggingPanel = false;
            // Hand back a clean focus state: GUIUtility.keyboardControl is process-global.
            GUIUtility.keyboardControl = 0;
            _preview.Dispose(); // free the render target
            RestoreGameCursor();
        }

        /// <summary>
        /// LateUpdate runs after every component's Update, so reapplying the free cursor here
        /// leaves it unlocked and visible for the rest of the frame while the menu is open.
        /// </summary>
        private void LateUpdate()
        {
            if (!_open) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Picks the lowest index whose definition is non-null, loaded and not broken. If none
        /// qualifies, the selection is left untouched.
        /// </summary>
        private static void SelectFirstLoaded()
        {
            IReadOnlyList<HumveeVehicleDef> defs = HumveeGarage.VehicleDefs;
            for (int i = 0; i < defs.Count; i++)
                if (defs[i] != null && defs[i].IsLoaded && !defs[i].IsBroken)
                {
                    HumveeGarage.SelectedIndex = i;
                    return;
                }
        }

        // ---- drawing ----

        /// <summary>
        /// Bottom edge (GUI y) of the open panel, or -1 when closed. Tracks the dragged
        /// position because it derives from PanelRect().
        /// </summary>
        internal static float PanelBottomY
        {
            // A value of -1 means no instance or a closed menu. Otherwise the value follows the
            // dragged, clamped panel.
            get { return Instance != null && Instance._open ? PanelRect().yMax : -1f; }
        }

        /// <summary>
        /// The drag zone is the 47-pixel header above the divider drawn at y+47. Its width stops 48
        /// pixels short, leaving out the close button at xMax-40.
        /// </summary>
        private void HandlePanelDrag(Rect panel)
        {
            Event e = Event.current;
            Rect titleBar = new Rect(panel.x, panel.y, panel.width - 48f, 47f); // excludes the close button
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button != 0 || !titleBar.Contains(e.mousePosition)) return;
                    _draggingPanel = true;
                    // Clearing keyboardControl drops focus from the search field, so SearchFocused
                    // turns false at the end of this pass.
                    GUIUtility.keyboardControl = 0; // grabbing the bar releases any active text field
                    e.Use();
                    break;
                case EventType.MouseDrag:
                    if (!_draggingPanel) return;
                    // The delta is applied first, then PanelRect clamps it, and the offset is
                    // rebuilt from the clamped rect. Dragging far past an edge therefore stores
                    // the edge position and not an ever-growing offset, so dragging back moves the
                    // panel at once. Example: at x = 0 on a 1920-wide screen the stored x offset
                    // becomes -510.
                    _panelOffset += e.delta;
                    Rect r = PanelRect(); // clamp after the move so the bar can never scroll off-screen
                    _panelOffset = new Vector2(r.x - (Screen.width - PanelW) * 0.5f, r.y - PanelTop);
                    e.Use();
                    break;
                case EventType.MouseUp:
                    if (!_draggingPanel) return;
                    _draggingPanel = false;
                    e.Use();
                    break;
            }
        }

        /// <summary>
        /// Runs once per GUI event, not once per frame. Input is handled on every event, and Fill
        /// paints only on Repaint. The panel is read again after HandlePanelDrag, so the drawing
        /// uses this event's position.
        /// </summary>
        private void OnGUI()
        {
            if (!_open || Player.m_localPlayer == null) return;
            EnsureStyles();

            // ---- keyboard: ESC closes ----
            Event key = Event.current;
            if (key.type == EventType.KeyDown)
            {
                // F1 is handled here only while the search box has focus, because Update ignores
                // menu input in that state. Escape closes the menu whatever has focus.
                if (key.keyCode == KeyCode.Escape || (key.keyCode == KeyCode.F1 && SearchFocused))
                {
                    key.Use(); // F1 also closes while the search box is focused
                    Close();
                    return;
                }
            }

            Rect panel = PanelRect();
            HandlePanelDrag(panel);
            panel = PanelRect(); // re-read: the drag may have just moved _panelOffset this frame
            // A rect one pixel larger on each side, in faint white beneath the panel, forms a thin
            // border.
            Fill(new Rect(panel.x - 1f, panel.y - 1f, panel.width + 2f, panel.height + 2f), new Color(1f, 1f, 1f, 0.07f));
            Fill(panel, new Color(0.085f, 0.085f, 0.095f, 0.97f));
            DrawHeader(panel);

            // Columns start below the 48-pixel header. On the fixed 900-pixel panel the right
            // column is 900 - 14 - 500 - 14 - 14 = 358 pixels wide.
            float top = panel.y + 48f;
            float height = panel.height - 48f - Pad;
            Rect left = new Rect(panel.x + Pad, top, LeftW, height);
            Rect right = new Rect(left.xMax + Pad, top, panel.xMax - Pad - (left.xMax + Pad), height);

            DrawList(left);
            DrawDetails(right);

            // Read at the end of the pass, after the TextField has processed this event. Update
            // and the Escape/F1 check rely on this value.
            SearchFocused = GUI.GetNameOfFocusedControl() == SearchControl;
        }

        private void DrawHeader(Rect panel)
        {
            GUI.Label(new Rect(panel.x + Pad, panel.y + 12f, 30f, 24f), "◆", _glyph);
            GUI.Label(new Rect(panel.x + Pad + 26f, panel.y + 10f, 200f, 28f), "Vehicle Garage", _title);
            GUI.Label(new Rect(panel.x + Pad + 196f, panel.y + 16f, 160f, 20f), "1.0.0   [F1]", _version);

            // Close runs in the middle of drawing. DrawDetails checks _open first, so the preview
            // is not rebuilt after the menu has closed.
            if (GUI.Button(new Rect(panel.xMax - 40f, panel.y + 10f, 28f, 28f), "✕", _close))
                Close();

            Fill(new Rect(panel.x, panel.y + 47f, panel.width, 1f), new Color(1f, 1f, 1f, 0.06f));
        }

        // ---- left column: search + filter tabs + list ----
        private void DrawList(Rect r)
        {
            IReadOnlyList<HumveeVehicleDef> defs = HumveeGarage.VehicleDefs;

            // search box
            Rect box = new Rect(r.x, r.y + 6f, r.width, 30f);
            Fill(box, new Color(0.13f, 0.13f, 0.145f, 1f));
            GUI.SetNextControlName(SearchControl);
            // The TextField returns the edited text on every event, and its third argument limits
            // input to 40 characters.
            _search = GUI.TextField(new Rect(box.x + 8f, box.y, box.width - 16f, box.height), _search ?? "", 40, _searchStyle);
            // The placeholder hint is drawn only while the box is both empty and unfocused.
            if (string.IsNullOrEmpty(_search) && GUI.GetNameOfFocusedControl() != SearchControl)
                GUI.Label(new Rect(box.x + 10f, box.y, box.width, box.height), "Search by name or id…", _searchHint);

            // filter tabs — each shows its count, hidden when empty
            float cx = r.x, cy = box.yMax + 8f;
            // Chips flow left to right with 6-pixel gaps and do not wrap. Counts come from
            // CountIn, which ignores the search text, so a chip's number is the size of its
            // category and not the size of the current result. A category with zero vehicles is
            // hidden, but All is always shown.
            foreach (Category cat in Chips)
            {
                int n = CountIn(defs, cat);
                if (cat != Category.All && n == 0) continue;
                // With three tracked definitions, for example, the label reads "Tracked  3".
                string label = string.Format("{0}  {1}", cat, n);
                float w = _chip.CalcSize(new GUIContent(label)).x + 22f;
                Rect chipRect = new Rect(cx, cy, w, 24f);
                bool on = _category == cat;
                Fill(chipRect, on ? new Color(Accent.r, Accent.g, Accent.b, 0.22f) : new Color(1f, 1f, 1f, 0.05f));
                Outline(chipRect, on ? Accent : new Color(1f, 1f, 1f, 0.12f));
                if (GUI.Button(chipRect, label, on ? _chipOn : _chip))
                {
                    _category = cat;
                    _scroll = Vector2.zero;
                }
                cx += w + 6f;
            }
            // Built after the chips, so a chip clicked in this event already filters the rows
            // drawn below.
            BuildVisible(defs);

            // list
            float listTop = cy + 34f;
            Rect viewport = new Rect(r.x, listTop, r.width, r.yMax - listTop - 28f);
            // Each row takes 58 pixels (54 of height plus a 4-pixel gap), and the content is never
            // shorter than the viewport. Example: 12 rows need 696 pixels. Sixteen pixels of width
            // are left for the vertical scrollbar.
            Rect content = new Rect(0f, 0f, viewport.width - 16f, Mathf.Max(viewport.height, _visible.Count * 58f));
            _scroll = GUI.BeginScrollView(viewport, _scroll, content, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            for (int i = 0; i < _visible.Count; i++)
            {
                int defIndex = _visible[i];
                // The row number is the 1-based position in the filtered list, not the
                // definition's index, so the numbers change with the filter.
                DrawRow(new Rect(0f, i * 58f, content.width, RowH), defIndex, defs[defIndex], i + 1);
            }
            if (_visible.Count == 0)
                GUI.Label(new Rect(0f, 20f, content.width, 24f), "No vehicles match.", _small);
            GUI.EndScrollView();

            // Counts loaded definitions across the whole list, including those hidden by the
            // filter.
            int loaded = 0;
            foreach (HumveeVehicleDef d in defs) if (d != null && d.IsLoaded) loaded++;
            GUI.Label(new Rect(r.x + 2f, r.yMax - 22f, r.width, 20f),
                string.Format("{0} shown · {1} loaded · spawned {2}/{3} · [F3] cleanup",
                    _visible.Count, loaded, HumveeGarage.LocalSpawnCount, HumveeGarage.MaxSpawnedVehicles), _footer);
        }

        /// <summary>
        /// Callers pass only definitions BuildVisible kept, so def is non-null here.
        /// </summary>
        private void DrawRow(Rect row, int index, HumveeVehicleDef def, int number)
        {
            bool selected = HumveeGarage.HasSelection && HumveeGarage.SelectedIndex == index;
            Color status = StatusColor(def);

            Fill(row, selected ? new Color(Accent.r, Accent.g, Accent.b, 0.13f) : new Color(1f, 1f, 1f, 0.025f));
            if (selected) Outline(row, new Color(Accent.r, Accent.g, Accent.b, 0.7f));
            Fill(new Rect(row.x, row.y, 3f, row.height), status); // status accent strip

            GUI.Label(new Rect(row.x + 8f, row.y, 20f, row.height), number.ToString(), _rowIndex);

            Rect icon = new Rect(row.x + 32f, row.y + 8f, 38f, 38f);
            Fill(icon, new Color(1f, 1f, 1f, 0.06f));
            GUI.Label(icon, Glyph(CategoryOf(def)), _glyph);

            float tx = icon.xMax + 10f;
            // About 190 pixels on the right are reserved for the two 84-pixel buttons.
            float textW = row.width - (tx - row.x) - 190f;
            GUI.Label(new Rect(tx, row.y + 7f, textW, 22f), def.DisplayName, _rowName);
            string tagText = def.IsLoaded ? CategoryOf(def).ToString().ToUpperInvariant() : "MISSING";
            float nw = _rowName.CalcSize(new GUIContent(def.DisplayName)).x;
            float tw = _tag.CalcSize(new GUIContent(tagText)).x + 10f;
            // The tag sits just after the name, but Min keeps it inside the text width when a long
            // name would push it past the buttons.
            Rect tagRect = new Rect(tx + Mathf.Min(nw, textW - tw) + 8f, row.y + 10f, tw, 16f);
            Color tc = def.IsLoaded ? TagColor(CategoryOf(def)) : Missing;
            Outline(tagRect, tc);
            // _tag is shared by every row and by the detail card, so its text colour has to be set
            // right before each use.
            _tag.normal.textColor = tc;
            GUI.Label(tagRect, tagText, _tag);

            GUI.Label(new Rect(tx, row.y + 29f, textW + 60f, 18f), Subtitle(def), _rowSub);

            float bw = 84f, bh = 28f, by = row.y + (row.height - bh) * 0.5f;
            // Despawn sits left of Spawn: Despawn ends at xMax-98, Spawn starts at xMax-92,
            // leaving a 6-pixel gap.
            Rect despawnRect = new Rect(row.xMax - bw * 2f - 14f, by, bw, bh);
            Rect spawnRect = new Rect(row.xMax - bw - 8f, by, bw, bh);

            bool spawned = def.IsLoaded && HumveeGarage.IsTypeSpawned(def.Id);
            // Despawn is drawn only for a spawned type. Selecting first keeps the detail card
            // pointing at the acted-on row.
            if (spawned && Button(despawnRect, "Despawn", _btn)) { Select(index); TryDespawn(def); }
            // GUI.enabled disables the Spawn button for missing, broken or already spawned types,
            // and it is reset to true right after so later controls stay interactive.
            GUI.enabled = def.IsLoaded && !def.IsBroken && !spawned;
            if (Button(spawnRect, spawned ? "Spawned" : "Spawn", _btnAccent)) { Select(index); TrySpawn(def); }
            GUI.enabled = true;

            // Any other left press inside the row selects it. The button rects are excluded, so a
            // press on a button, even a disabled one, does not also count as a row click.
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && row.Contains(e.mousePosition)
                && !spawnRect.Contains(e.mousePosition) && !despawnRect.Contains(e.mousePosition))
            {
                Select(index);
                e.Use();
            }
        }

        // ---- right column: preview card + stats + specification ----
        private void DrawDetails(Rect r)
        {
            if (!_open) return; // ✕ or a row's Spawn closed the menu in this pass: don't rebuild the preview
            // A null value means nothing is selected. The preview is cleared, and the method stops
            // after the "No vehicle selected" label.
            HumveeVehicleDef def = HumveeGarage.HasSelection ? HumveeGarage.SelectedDef : null;

            // preview card — empty until a model renders into it
            Rect pv = new Rect(r.x, r.y + 6f, r.width, 250f);
            Fill(pv, new Color(0.075f, 0.075f, 0.085f, 1f));
            Outline(pv, new Color(1f, 1f, 1f, 0.08f));
            // An unloaded definition is passed as null, so the turntable never tries to show a
            // missing model.
            _preview.Show(def != null && def.IsLoaded ? def : null);
            // The texture is drawn only on Repaint, matching Fill. ScaleAndCrop fills the card
            // without distorting the model.
            if (_preview.HasModel && _preview.Texture != null && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(pv, _preview.Texture, ScaleMode.ScaleAndCrop, false);
            GUI.Label(new Rect(pv.x + 10f, pv.yMax - 22f, 200f, 18f),
                _preview.HasModel ? "drag to rotate" :
                (def == null ? "select a vehicle" : "model not loaded"), _small);
            // Handled after drawing, so the model turns on the next repaint.
            HandlePreviewDrag(pv);

            float y = pv.yMax + 12f;

            if (def == null)
            {
                GUI.Label(new Rect(r.x, y, r.width, 24f), "No vehicle selected", _sub);
                return;
            }

            Category cat = CategoryOf(def);

            // name + category tag
            GUI.Label(new Rect(r.x, y, r.width, 30f), def.DisplayName, _h1);
            // The name width is capped at the column width minus 90, so the tag stays inside the
            // column even for long names.
            float nameW = Mathf.Min(_h1.CalcSize(new GUIContent(def.DisplayName)).x, r.width - 90f);
            string tagText = def.IsLoaded ? cat.ToString().ToUpperInvariant() : "MISSING";
            Rect tagRect = new Rect(r.x + nameW + 10f, y + 8f, _tag.CalcSize(new GUIContent(tagText)).x + 10f, 16f);
            Color tagC = def.IsLoaded ? TagColor(cat) : Missing;
            Outline(tagRect, tagC);
            _tag.normal.textColor = tagC;
            GUI.Label(tagRect, tagText, _tag);
            y += 30f;
            GUI.Label(new Rect(r.x, y, r.width, 18f), Subtitle(def), _sub);
            y += 28f;

            if (def.IsLoaded)
            {
                // Speeds are multiplied by 3.6 to turn metres per second into km/h and rounded to
                // whole numbers. Example: 25 m/s shows as "90 km/h". N0 adds group separators to
                // the torque.
                HumveeConfig.DriveProfile drive = HumveeConfig.GetDriveProfile(def.Id);
                y = StatRow(r, y, "Top speed", string.Format("{0:F0} km/h", drive.MaxSpeedMs * 3.6f));
                y = StatRow(r, y, "Reverse", string.Format("{0:F0} km/h", drive.MaxReverseMs * 3.6f));
                y = StatRow(r, y, "Torque", string.Format("{0:N0}", drive.MotorTorque));
                y += 6f;
                GUI.Label(new Rect(r.x, y, r.width, 16f), "FEATURES", _section); y += 18f;
                GUI.Label(new Rect(r.x, y, r.width, 36f), Features(def), _sub);
            }
            else
            {
                GUI.Label(new Rect(r.x, y, r.width, RowH),
                    "Pack not found. Copy Carvehiclemod/" + def.Id + "/" + def.Id + " into the plugin folder.", _sub);
            }

            // action buttons
            bool spawned = def.IsLoaded && HumveeGarage.IsTypeSpawned(def.Id);
            // The buttons end at yMax-58, ten pixels above the 48-pixel world-state box. Each is
            // (358-8)/2 = 175 pixels wide on the default panel.
            float by = r.yMax - 98f, gap = 8f, bw = (r.width - gap) * 0.5f;
            // Despawn is enabled only for a spawned type. Spawn follows the same rule as in the
            // row.
            GUI.enabled = spawned;
            if (Button(new Rect(r.x, by, bw, 40f), "Despawn", _btn)) TryDespawn(def);
            GUI.enabled = def.IsLoaded && !def.IsBroken && !spawned;
            if (Button(new Rect(r.x + bw + gap, by, bw, 40f), "Spawn", _btnAccent)) TrySpawn(def);
            GUI.enabled = true;

            // world state — shows what this slot is doing right now
            Rect stateRect = new Rect(r.x, r.yMax - 48f, r.width, 48f);
            Fill(stateRect, new Color(1f, 1f, 1f, 0.035f));
            Outline(stateRect, new Color(1f, 1f, 1f, 0.07f));
            // Looked up only when the type counts as spawned. If the lookup finds nothing, the
            // else branch shows Ready.
            GameObject spawn = spawned ? HumveeGarage.FindLocalSpawnOfType(def.Id) : null;
            if (spawn != null)
            {
                // The distance is in world units between the vehicle and the local player, shown
                // rounded as metres.
                float dist = Vector3.Distance(spawn.transform.position, Player.m_localPlayer.transform.position);
                Fill(new Rect(stateRect.x, stateRect.y, 3f, stateRect.height), Spawned);
                GUI.Label(new Rect(stateRect.x + 12f, stateRect.y + 6f, stateRect.width, 20f), def.DisplayName, _rowName);
                GUI.Label(new Rect(stateRect.x + 12f, stateRect.y + 25f, stateRect.width, 18f),
                    string.Format("In world · {0:F0} m away", dist), _rowSub);
            }
            else
            {
                Fill(new Rect(stateRect.x, stateRect.y, 3f, stateRect.height), def.IsLoaded ? Ready : Missing);
                GUI.Label(new Rect(stateRect.x + 12f, stateRect.y + 6f, stateRect.width - 20f, 20f),
                    def.IsLoaded ? "Ready" : "Unavailable", _rowName);
                GUI.Label(new Rect(stateRect.x + 12f, stateRect.y + 25f, stateRect.width - 20f, 18f),
                    def.IsLoaded ? "Spawn → aim, [LMB] place, [Wheel] rotate" : "Missing vehicle pack", _rowSub);
            }
        }

        /// <summary>
        /// Draws the key in the left half, the right-aligned value in the right half, and a 1-pixel
        /// divider under them. It returns y advanced by 25, so consecutive calls stack.
        /// </summary>
        private float StatRow(Rect r, float y, string key, string value)
        {
            GUI.Label(new Rect(r.x, y, r.width * 0.5f, 22f), key, _statKey);
            GUI.Label(new Rect(r.x + r.width * 0.5f, y, r.width * 0.5f, 22f), value, _statVal);
            Fill(new Rect(r.x, y + 22f, r.width, 1f), new Color(1f, 1f, 1f, 0.04f));
            return y + 25f;
        }

        // spin the turntable by dragging the preview card
        private void HandlePreviewDrag(Rect pv)
        {
            Event e = Event.current;
            // Only the horizontal drag delta reaches the turntable. A press on the card drops
            // search focus, as in HandlePanelDrag.
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button != 0 || !pv.Contains(e.mousePosition)) return;
                    _draggingPreview = true;
                    GUIUtility.keyboardControl = 0;
                    e.Use();
                    break;
                case EventType.MouseDrag:
                    if (!_draggingPreview) return;
                    _preview.Drag(e.delta.x);
                    e.Use();
                    break;
                case EventType.MouseUp:
                    if (!_draggingPreview) return;
                    _draggingPreview = false;
                    e.Use();
                    break;
            }
        }

        // ---- actions ----
        private static void Select(int index)
        {
            // Dropping keyboard focus means a row click also takes focus away from the search box.
            HumveeGarage.SelectedIndex = index;
            GUIUtility.keyboardControl = 0; // let the rest of the keys act on the panel
        }

        /// <summary>
        /// Every condition is checked again even though the buttons are already disabled, because
        /// this is the only gate before placement begins. The order is: player, seated, valid
        /// prefab, type already spawned, then the spawn limit.
        /// </summary>
        private void TrySpawn(HumveeVehicleDef def)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            if (HumveeSeating.IsLocalPlayerSeatedNow())
            { HumveeHud.Center("Cannot spawn while seated — exit the vehicle first [E]."); return; }
            if (def == null || def.IsBroken || def.Prefab == null)
            { HumveeHud.Center("Selected slot has no valid vehicle."); return; }

            if (HumveeGarage.IsTypeSpawned(def.Id)) // enforced here as well as in the button
            {
                HumveeHud.Center(string.Format("{0} already spawned — DESPAWN first", def.DisplayName));
                return;
            }

            // The limit counts only this player's spawns. Example: with a maximum of 3 and 3
            // spawned, the spawn is refused with a HUD message.
            if (HumveeGarage.LocalSpawnCount >= HumveeGarage.MaxSpawnedVehicles)
            {
                HumveeHud.Center(string.Format("Max {0} vehicles — DESPAWN one first.", HumveeGarage.MaxSpawnedVehicles));
                return;
            }

            // The menu is closed first, so the cursor is relocked and the preview freed before
            // placement starts. Without a VehiclePlacement component, the vehicle is spawned
            // immediately through HumveeSpawner.
            Close(); // return to gameplay, then look/click to place
            if (VehiclePlacement.Instance != null) VehiclePlacement.Instance.Begin(def);
            else HumveeSpawner.Instance?.SpawnFromGarage(player, def);
        }

        /// <summary>
        /// Loaded state is not checked here. If no HumveeSpawner instance exists, nothing happens.
        /// </summary>
        private static void TryDespawn(HumveeVehicleDef def)
        {
            if (def == null || def.IsBroken) { HumveeHud.Center("Select a valid vehicle type first."); return; }
            HumveeSpawner.Instance?.DespawnFromGarage(def);
        }

        // ---- search + filter ----
        private void BuildVisible(IReadOnlyList<HumveeVehicleDef> defs)
        {
            // Matching is a case-insensitive substring test on the display name or the id.
            // Example: "  Truck" becomes "truck" and matches a name containing "Heavy Truck". The
            // list holds indices into defs, which DrawList uses to fetch each definition.
            _visible.Clear();
            string s = string.IsNullOrEmpty(_search) ? null : _search.Trim().ToLowerInvariant();
            for (int i = 0; i < defs.Count; i++)
            {
                HumveeVehicleDef def = defs[i];
                // Definitions without a display name are never listed, matching CountIn, so chip
                // counts agree with the unfiltered list.
                if (def == null || string.IsNullOrEmpty(def.DisplayName)) continue;
                if (_category != Category.All && CategoryOf(def) != _category) continue;
                if (s != null && !def.DisplayName.ToLowerInvariant().Contains(s) &&
                    (def.Id == null || !def.Id.ToLowerInvariant().Contains(s))) continue;
                _visible.Add(i);
            }
        }

        /// <summary>
        /// Uses the same null and empty-name rules as BuildVisible, without the search test.
        /// </summary>
        private static int CountIn(IReadOnlyList<HumveeVehicleDef> defs, Category cat)
        {
            int n = 0;
            foreach (HumveeVehicleDef d in defs)
                if (d != null && !string.IsNullOrEmpty(d.DisplayName) && (cat == Category.All || CategoryOf(d) == cat)) n++;
            return n;
        }

        // ---- text helpers ----
        private static string Subtitle(HumveeVehicleDef def)
        {
            // Shows the id with either "pack missing" or the rounded top speed in km/h, as in the
            // stat rows.
            if (!def.IsLoaded) return def.Id + " · pack missing";
            HumveeConfig.DriveProfile d = HumveeConfig.GetDriveProfile(def.Id);
            return string.Format("{0} · {1:F0} km/h", def.Id, d.MaxSpeedMs * 3.6f);
        }

        /// <summary>
        /// Ids are tested in order and the first match decides the text. Any id no config
        /// recognises gets the generic wheeled feature list.
        /// </summary>
        private static string Features(HumveeVehicleDef def)
        {
            string id = def.Id;
            if (C130Config.IsC130(id)) return "flies · cargo ramp · landing gear · 2 pilots";
            if (LavAdConfig.IsLavAd(id)) return "amphibious · waterjets · AA turret · smoke · trunk";
            if (M1A2Config.IsM1A2(id)) return "tracked · 120mm turret · smoke · trunk";
            if (M3A3Config.IsM3A3(id)) return "tracked · 25mm turret · smoke · passengers · trunk";
            if (M1117Config.IsM1117(id)) return "armored · gunner turret · trunk";
            if (CougarConfig.IsCougar(id)) return "MRAP · headlights · trunk";
            if (MtvRConfig.IsMtvR(id)) return "heavy truck · cargo bed · trunk";
            if (MxtConfig.IsMxt(id)) return "off-road truck · headlights · trunk";
            return "headlights · horn · trunk";
        }

        /// <summary>
        /// The priority is missing or broken, then ready when the type is not spawned, then
        /// spawned.
        /// </summary>
        private static Color StatusColor(HumveeVehicleDef def)
        {
            if (def == null || def.IsBroken || !def.IsLoaded) return Missing;
            if (!HumveeGarage.IsTypeSpawned(def.Id)) return Ready;
            return Spawned;
        }

        // ---- primitives ----
        private bool Button(Rect rect, string label, GUIStyle style)
        {
            // Paints the background before GUI.Button draws its text. Styles are told apart by
            // reference, so only the exact _btnAccent or _btnDanger instance gets those colours.
            // Hover brightening applies only to enabled buttons, and the accent style skips the
            // outline.
            bool hover = GUI.enabled && rect.Contains(Event.current.mousePosition);
            Color bg;
            if (style == _btnAccent)
                bg = GUI.enabled ? (hover ? Color.Lerp(Accent, Color.white, 0.15f) : Accent) : new Color(0.30f, 0.27f, 0.17f, 1f);
            else if (style == _btnDanger)
                bg = hover ? new Color(0.60f, 0.15f, 0.15f) : new Color(0.45f, 0.10f, 0.10f);
            else
                bg = GUI.enabled ? (hover ? new Color(0.22f, 0.22f, 0.25f) : new Color(0.16f, 0.16f, 0.18f))
                                 : new Color(0.12f, 0.12f, 0.13f);
            Fill(rect, bg);
            if (style != _btnAccent) Outline(rect, new Color(1f, 1f, 1f, GUI.enabled ? 0.10f : 0.04f));
            return GUI.Button(rect, label, style);
        }

        /// <summary>
        /// Tints the 1x1 white texture through GUI.color and restores the previous colour
        /// afterwards, so later controls are not tinted. Non-Repaint events skip drawing entirely.
        /// </summary>
        private void Fill(Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _white);
            GUI.color = old;
        }

        /// <summary>
        /// Draws four 1-pixel edges inside the rect, so the outline never grows its bounds.
        /// </summary>
        private void Outline(Rect r, Color c)
        {
            Fill(new Rect(r.x, r.y, r.width, 1f), c);
            Fill(new Rect(r.x, r.yMax - 1f, r.width, 1f), c);
            Fill(new Rect(r.x, r.y, 1f, r.height), c);
            Fill(new Rect(r.xMax - 1f, r.y, 1f, r.height), c);
        }

        // ---- cursor ----
        internal static bool SearchFocused { get; private set; }

        /// <summary>
        /// The locked, hidden cursor is restored on every close, whatever the cursor state was
        /// before the menu opened.
        /// </summary>
        private static void RestoreGameCursor()
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        /// <summary>
        /// The flag is set before building, so this runs once per component. _white is destroyed in
        /// OnDestroy.
        /// </summary>
        private void EnsureStyles()
        {
            if (_stylesReady) return;
            _stylesReady = true;

            // A single white pixel without mipmaps, used by Fill, which tints it to any colour.
            _white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            _white.SetPixel(0, 0, Color.white);
            _white.Apply(false, false);

            Color txt = new Color(0.92f, 0.92f, 0.94f);
            Color muted = new Color(0.84f, 0.84f, 0.88f);
            Color red = new Color(1f, 0.33f, 0.33f);

            _title = Gs(18, txt, FontStyle.Bold);
            _version = Gs(12, muted);
            _close = Gs(16, muted, FontStyle.Normal, TextAnchor.MiddleCenter);
            _close.hover.textColor = Color.white;
            _glyph = Gs(18, Accent, FontStyle.Bold, TextAnchor.MiddleCenter);

            // Copied from the skin's text-field style to keep its editing behaviour. Its
            // backgrounds are cleared so the dark box painted by Fill shows through.
            _searchStyle = new GUIStyle(GUI.skin.textField);
            _searchStyle.fontSize = 13;
            _searchStyle.alignment = TextAnchor.MiddleLeft;
            _searchStyle.normal.background = null; _searchStyle.focused.background = null;
            _searchStyle.hover.background = null; _searchStyle.active.background = null;
            _searchStyle.normal.textColor = txt; _searchStyle.focused.textColor = txt; _searchStyle.hover.textColor = txt;
            _searchHint = Gs(13, new Color(0.70f, 0.70f, 0.75f));

            _chip = Gs(12, muted, FontStyle.Normal, TextAnchor.MiddleCenter);
            _chip.hover.textColor = txt;
            _chipOn = Gs(12, Color.white, FontStyle.Bold, TextAnchor.MiddleCenter);

            _rowIndex = Gs(12, muted, FontStyle.Normal, TextAnchor.MiddleCenter);
            _rowName = Gs(15, red, FontStyle.Bold);
            _rowSub = Gs(11, muted);
            // The starting colour here is overwritten before every tag is drawn.
            _tag = Gs(9, red, FontStyle.Bold, TextAnchor.MiddleCenter);

            _btn = Gs(13, txt, FontStyle.Normal, TextAnchor.MiddleCenter);
            _btnAccent = Gs(13, new Color(0.08f, 0.07f, 0.04f), FontStyle.Bold, TextAnchor.MiddleCenter);
            _btnDanger = Gs(13, Color.white, FontStyle.Bold, TextAnchor.MiddleCenter);

            _h1 = Gs(20, red, FontStyle.Bold);
            _sub = Gs(12, muted);
            _sub.wordWrap = true;
            _section = Gs(11, muted, FontStyle.Bold);
            _statKey = Gs(13, new Color(0.93f, 0.93f, 0.95f));
            _statVal = Gs(13, txt, FontStyle.Normal, TextAnchor.MiddleRight);
            _small = Gs(11, new Color(0.76f, 0.76f, 0.8f));
            _footer = Gs(11, new Color(0.76f, 0.76f, 0.8f));
        }
    }
}
