using UnityEngine;

namespace HmmwvMod
{
    /// <summary>Brief on-screen banner with an optional credit line when a vehicle is spawned.</summary>
    internal class HumveeModHud : MonoBehaviour
    {
        private static string _spawnLine1;
        private static string _spawnLine2;
        private static float _spawnBannerUntil;

        private GUIStyle _bannerStyle;
        private GUIStyle _creditStyle;
        private bool _ready;

        internal static void ShowSpawnBanner(string mainLine, string creditLine)
        {
            _spawnLine1 = mainLine;
            _spawnLine2 = creditLine;
            _spawnBannerUntil = Time.unscaledTime + 10f;
        }

        private void OnGUI()
        {
            if (Player.m_localPlayer == null) return;
            DrawSpawnBanner();
        }

        private void DrawSpawnBanner()
        {
            if (string.IsNullOrEmpty(_spawnLine1) || Time.unscaledTime > _spawnBannerUntil) return;
            EnsureStyles();

            var s1 = _bannerStyle.CalcSize(new GUIContent(_spawnLine1));
            float x = (Screen.width - s1.x) * 0.5f;
            // Under the garage menu panel when it is shown.
            float panelBottom = HumveeGarageMenu.PanelBottomY;
            float y = panelBottom > 0f ? panelBottom + 18f : Screen.height * 0.36f;
            GUI.Label(new Rect(x, y, s1.x + 4f, s1.y + 4f), _spawnLine1, _bannerStyle);

            if (string.IsNullOrEmpty(_spawnLine2)) return;
            var s2 = _creditStyle.CalcSize(new GUIContent(_spawnLine2));
            float x2 = (Screen.width - s2.x) * 0.5f;
            float y2 = y + s1.y + 16f;
            GUI.Label(new Rect(x2, y2, s2.x + 4f, s2.y + 4f), _spawnLine2, _creditStyle);
        }

        private void EnsureStyles()
        {
            if (_ready) return;
            _ready = true;
            _bannerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 24,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(1f, 0.92f, 0.45f) }
            };
            _creditStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16,
                fontStyle = FontStyle.Italic,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(0.92f, 0.92f, 0.88f, 0.85f) }
            };
        }
    }
}
