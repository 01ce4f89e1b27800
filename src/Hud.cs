/*
 * Draws the in-level IMGUI overlay: a hint beside the crosshair and a bottom-left panel of stick
 * cells with cooldown and refill bars. Draw is the entry point and uses GUI calls, so it must run
 * during Unity's GUI pass. It returns early when the HUD setting is off or outside a level, then
 * draws the hint through Tip and the panel through the Rect helper. Every shape is the same lazily
 * created 1x1 white texture tinted by GUI.color. Both text styles are built on first use and
 * resized on every call from a screen-height scale factor.
 */
using UnityEngine;

namespace GlowSticks
{
    // 屏幕 HUD：左下角剩余荧光棒计数条 + 冷却/补充进度条。
    internal static class Hud
    {
        /// <summary>
        /// Shared white pixel created by W. Rect stretches it and tints it, so no texture per color
        /// is needed.
        /// </summary>
        private static Texture2D _white;
        /// <summary>
        /// Built from GUI.skin.label on first draw. Font size is reassigned every call, so a
        /// resolution change is picked up.
        /// </summary>
        private static GUIStyle _num;
        private static GUIStyle _tip;

        /// <summary>
        /// Rebuilds the pixel whenever it reads as null. Unity's null check also counts a destroyed
        /// texture as null.
        /// </summary>
        private static Texture2D W()
        {
            if (_white == null)
            {
                _white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _white.SetPixel(0, 0, Color.white);
                _white.Apply(false, false);
            }
            return _white;
        }

        /// <summary>
        /// Restores the previous GUI.color afterwards, so the caller's tint carries over unchanged.
        /// </summary>
        private static void Rect(Rect r, Color c)
        {
            var prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, W());
            GUI.color = prev;
        }

        // 准星附近的屏幕提示：拿着棒子时提示怎么扔、怎么放，对着地上的棒子时提示怎么拿。
        // 没有准星 = 鼠标已放开 = 菜单开着，不画。
        // 拾取判定每帧重算会扎进相机遍历，这里 0.12 秒刷一次就够用了。
        private static GlowStick _aimCache;
        /// <summary>
        /// Time.time of the last lookup. It starts at 0, so the first lookup happens once play time
        /// passes 0.12 s.
        /// </summary>
        private static float _aimAt;

        /// <summary>
        /// Re-queries the stick in grab range under the crosshair at most once per 0.12 s and
        /// reuses the cached result in between. A throwing lookup is cached as nothing aimed at.
        /// </summary>
        private static GlowStick AimCached()
        {
            if (Time.time - _aimAt > 0.12f)
            {
                _aimAt = Time.time;
                try { _aimCache = GlowStick.Aimed(Glow.GrabRange); }
                catch { _aimCache = null; }
            }
            return _aimCache;
        }

        /// <summary>
        /// Holding a stick takes priority and shows the throw/drop hint. Otherwise an aimed stick
        /// shows the pickup hint, and with neither, nothing is drawn. sc scales the font, offset
        /// and minimum height.
        /// </summary>
        private static void Tip(float sc)
        {
            if (Cursor.lockState != CursorLockMode.Locked) return;

            string t = null;
            Color tc = Color.white;
            if (GlowStick.Held != null)
            {
                t = Lang.R("左键 = 扔出去 · 按 " + KeyName(Glow.GrabKeyRaw) + " = 放下",
                           "LMB = throw · " + KeyName(Glow.GrabKeyRaw) + " = drop");
                tc = new Color(1f, 0.92f, 0.55f, 0.96f);
            }
            else if (AimCached() != null)
            {
                t = Lang.R("按 " + KeyName(Glow.GrabKeyRaw) + " 拿起",
                           "Press " + KeyName(Glow.GrabKeyRaw) + " to pick up");
                tc = new Color(0.88f, 0.95f, 1f, 0.92f);
            }
            if (t == null) return;

            if (_tip == null)
            {
                _tip = new GUIStyle(GUI.skin.label);
                _tip.alignment = TextAnchor.MiddleLeft;
                _tip.fontStyle = FontStyle.Bold;
                _tip.wordWrap = false;
                _tip.padding = new RectOffset(0, 0, 0, 0);
            }
            // Size and color are reset each call because sc and the hint kind can change between
            // frames. For example, sc 1 gives 14 px and sc 2 gives 28 px.
            _tip.fontSize = Mathf.RoundToInt(14f * sc);
            _tip.normal.textColor = tc;
            Vector2 sz = _tip.CalcSize(new GUIContent(t));
            float w = sz.x + 6f;
            // The minimum height of 22*sc keeps short text vertically centered on the crosshair.
            // The extra 6 px of width leaves room for bold glyphs.
            float h = Mathf.Max(sz.y, 22f * sc);
            // 挂在准星右侧，别压在准星和物品上。
            float x = Screen.width * 0.5f + 20f * sc;
            float y = Screen.height * 0.5f - h * 0.5f + 1f * sc;

            // 描黑边，亮皮肤、白色半透明墙上都看得清。
            var old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            // Eight copies offset by 1.3 px around the text form the outline. GUI.color multiplies
            // the style's text color, so these copies come out dark whatever tc is. The center
            // offset is skipped and drawn afterwards in the real color.
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                {
                    if (dx == 0 && dy == 0) continue;
                    GUI.Label(new Rect(x + dx * 1.3f, y + dy * 1.3f, w, h), t, _tip);
                }
            GUI.color = old;
            GUI.Label(new Rect(x, y, w, h), t, _tip);
        }

        /// <summary>
        /// Keys not listed fall back to the KeyCode enum name. The two mouse buttons get Chinese
        /// labels regardless of the selected language.
        /// </summary>
        private static string KeyName(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.E: return "E";
                case KeyCode.Q: return "Q";
                case KeyCode.F: return "F";
                case KeyCode.G: return "G";
                case KeyCode.R: return "R";
                case KeyCode.T: return "T";
                case KeyCode.V: return "V";
                case KeyCode.C: return "C";
                case KeyCode.Mouse0: return "左键";
                case KeyCode.Mouse1: return "右键";
                case KeyCode.LeftShift: return "Shift";
                default: return k.ToString();
            }
        }

        public static void Draw()
        {
            if (!Glow.HudOn) return;
            if (!GlowPlugin.InLevel()) return;
            // 局内先画准星提示。
            float sc = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.2f);
            // A failing hint is swallowed so the stock panel still draws.
            try { Tip(sc); } catch { }

            int max = Glow.MaxStock;
            int cur = Mathf.Clamp(Glow.Stock, 0, max);
            // Zero or negative capacity draws no panel, which keeps the width formula below from
            // going negative.
            if (max <= 0) return;

            float cell = 7f * sc;
            float gap = 4f * sc;
            float pad = 10f * sc;
            // Gaps sit only between cells. For example, max 5 at sc 1 gives 5*7 + 4*4 = 51 px of
            // bar and a 71 px panel.
            float barW = max * cell + (max - 1) * gap;
            float panW = barW + pad * 2f;

            float cellH = 30f * sc;
            float padY = 8f * sc;
            float panH = cellH + padY * 2f;

            // 左下角。
            float x = 24f * sc;
            float y = Screen.height - panH - 120f * sc;

            // Drop shadow offset down-right, then the panel body, then a thin tinted line along
            // the top edge.
            Rect(new Rect(x + 2f * sc, y + 3f * sc, panW, panH), new Color(0f, 0f, 0f, 0.28f));
            Rect(new Rect(x, y, panW, panH), new Color(0.05f, 0.06f, 0.08f, 0.80f));
            Rect(new Rect(x, y, panW, 1.5f * sc), new Color(0.45f, 0.65f, 0.9f, 0.30f));

            // 棒子条：每格一截荧光柱。
            Color litColor = Glow.NextColor;         // 亮着的格子都用下一根的颜色
            float cdLeft = Glow.CooldownLeft();
            float cd = 5f;
            // Under 0.01 s of remaining cooldown counts as not cooling.
            bool cooling = cdLeft > 0.01f;

            float bx = x + pad;
            float by = y + padY;
            for (int i = 0; i < max; i++)
            {
                Rect cellR = new Rect(bx + i * (cell + gap), by, cell, cellH);
                if (i < cur)
                {
                    float a = 0.92f;
                    // While cooling, only the highest lit cell pulses. Its alpha swings between
                    // 0.55 and 0.90 following |sin(6t)|, which repeats about every 0.52 s.
                    if (cooling && i == cur - 1)
                        a = 0.55f + 0.35f * Mathf.Abs(Mathf.Sin(Time.time * 6f)); // 冷却中闪烁
                    Color c = litColor; c.a = a;
                    Rect(cellR, c);
                    // 高光顶边，像发光管。
                    Rect(new Rect(cellR.x, cellR.y, cellR.width, cellR.height * 0.22f),
                        new Color(1f, 1f, 1f, 0.35f * a));
                }
                else
                {
                    // Empty cells get a two-tone fill, darker over the lower 38%.
                    Rect(cellR, new Color(0.20f, 0.22f, 0.26f, 0.85f));
                    Rect(new Rect(cellR.x, cellR.y + cellR.height * 0.62f, cellR.width, cellR.height * 0.38f),
                        new Color(0.10f, 0.11f, 0.13f, 0.85f));
                }
            }

            // 冷却条（格子底部一细条，从空涨到满）。
            if (cooling)
            {
                // The bar grows as cdLeft falls. For example, cdLeft 2 gives 1 - 2/5 = 0.6 of the
                // bar width, and the clamp keeps frac within 0..1.
                float frac = 1f - Mathf.Clamp01(cdLeft / cd);
                Rect(new Rect(bx, by + cellH - 2f * sc, barW * frac, 2f * sc),
                    new Color(1f, 0.85f, 0.35f, 0.85f));
            }

            // 补充进度条（下一根正在回来）。
            if (cur < max)
            {
                float rf = Glow.RegenFrac();
                // 下一空位：第一个没亮的格子。
                int next = Mathf.Clamp(cur, 0, max - 1);
                // Drawn just under that cell, with its width scaled by RegenFrac.
                Rect(new Rect(bx + next * (cell + gap), by + cellH + 2f * sc, cell * rf, 2f * sc),
                    new Color(0.55f, 0.95f, 1f, 0.75f));
            }

            // 数字。
            if (_num == null)
            {
                _num = new GUIStyle(GUI.skin.label);
                _num.alignment = TextAnchor.MiddleLeft;
                _num.fontStyle = FontStyle.Bold;
            }
            _num.fontSize = Mathf.RoundToInt(13f * sc);
            var prevC = GUI.color;
            GUI.color = new Color(0.9f, 0.94f, 1f, 0.95f);
            // Count text sits right of the panel, with its 20*sc box centered on the panel's
            // middle.
            GUI.Label(new Rect(x + panW + 8f * sc, y + panH * 0.5f - 9f * sc, 90f * sc, 20f * sc),
                cur + "/" + max, _num);
            GUI.color = prevC;
        }
    }
}
