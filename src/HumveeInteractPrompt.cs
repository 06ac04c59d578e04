using UnityEngine;

namespace HmmwvMod
{
    /// <summary>Mid-screen hint when aiming at a vehicle or seat.</summary>
    internal static class HumveeInteractPrompt
    {
        private static GUIStyle _main;
        private static GUIStyle _shadow;
        private static readonly Color HintColor = new Color(1f, 0.92f, 0.45f);
        private static bool _ready;

        internal static void Draw(string text, float y = -1f)
        {
            if (string.IsNullOrEmpty(text)) return;
            EnsureStyles();
            if (y < 0f)
                y = Screen.height * 0.55f; // just below the crosshair
            var size = _main.CalcSize(new GUIContent(text));
            float x = (Screen.width - size.x) * 0.5f;
            GUI.Label(new Rect(x + 1f, y + 1f, size.x + 4f, size.y + 4f), text, _shadow);
            GUI.Label(new Rect(x, y, size.x + 4f, size.y + 4f), text, _main);
        }

        private static void EnsureStyles()
        {
            if (_ready) return;
            _ready = true;
            _main = new GUIStyle(GUI.skin.label)
            {
                fontSize = 22,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = HintColor }
            };
            _shadow = new GUIStyle(_main)
            {
                normal = { textColor = new Color(0f, 0f, 0f, 0.7f) }
            };
        }
    }
}
