using System;
using System.Reflection;
using UnityEngine;

namespace HmmwvMod
{
    internal static class HumveeHud
    {
        private static MethodInfo _show;
        private static int _argCount = -1;

        internal static void Center(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            var hud = MessageHud.instance;
            if (hud == null) return;

            try
            {
                EnsureResolved();
                if (_show == null)
                {
                    hud.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, false);
                    return;
                }
                switch (_argCount)
                {
                    case 2:
                        _show.Invoke(hud, new object[] { MessageHud.MessageType.Center, text });
                        break;
                    case 4:
                        _show.Invoke(hud, new object[] { MessageHud.MessageType.Center, text, 0, null });
                        break;
                    case 5:
                        _show.Invoke(hud, new object[] { MessageHud.MessageType.Center, text, 0, null, false });
                        break;
                    default:
                        _show.Invoke(hud, new object[] { MessageHud.MessageType.Center, text, 0, null, false, false });
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("HumveeHud: " + ex.GetBaseException().Message);
            }
        }

        private static void EnsureResolved()
        {
            if (_argCount >= 0) return;
            _argCount = 0;
            try
            {
                MethodInfo pick = null;
                foreach (var m in typeof(MessageHud).GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (m.Name != "ShowMessage") continue;
                    var p = m.GetParameters();
                    if (p.Length < 2) continue;
                    if (p[0].ParameterType != typeof(MessageHud.MessageType)) continue;
                    if (p[1].ParameterType != typeof(string)) continue;
                    if (pick == null || p.Length > pick.GetParameters().Length)
                        pick = m;
                }
                _show = pick;
                _argCount = pick != null ? pick.GetParameters().Length : 0;
                if (_show != null)
                    Plugin.Log.LogInfo($"HumveeHud: ShowMessage args={_argCount}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("HumveeHud resolve: " + ex.Message);
                _show = null;
                _argCount = 0;
            }
        }
    }
}
