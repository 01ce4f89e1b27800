/*
 * Manages a stock of throwable glowsticks that refills by one per regen interval up to a
 * configured maximum. Throws are gated on stock, cooldown and a locked cursor, and each throw
 * takes its colour from a fixed slot or cycles through eight configurable hex colours. Init must
 * run first: it binds the config entries, loads the palette, fills the stock and arms the regen
 * timer; before that, Tick still drives stick, item and grab updates but skips regen and throwing.
 * Colours reload both on SettingChanged and from a once-per-second poll of the raw hex strings.
 */
using System;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace GlowSticks
{
    /// <summary>
    /// glowstick throwing: limited stock that regenerates over time, a cooldown between throws,
    /// and a colour palette that either cycles or stays fixed.
    /// </summary>
    internal static class Glow
    {
        /// <summary>
        /// Stays -1 until Init copies the maximum into it; the Stock accessor reports negatives as
        /// 0.
        /// </summary>
        private static int _stock = -1;   // throws available, topped up over time

        // grab action
        private static ConfigEntry<KeyCode> KGrab;
        private static ConfigEntry<float> CGrabRange, CGrabDist, CGrabSpring, CGrabDamp, CGrabThrow;

        private static ConfigEntry<KeyCode> KThrow;
        private static ConfigEntry<float> CCooldown;
        private static ConfigEntry<int> CMax;
        private static ConfigEntry<float> CRegen;
        private static ConfigEntry<float> CSpeed;
        private static ConfigEntry<bool> CLight;
        private static ConfigEntry<bool> CHud;
        public static ConfigEntry<bool> Enabled;
        private static ConfigEntry<float> CLightRange;
        private static ConfigEntry<float> CLightPower;
        private static ConfigEntry<int> CLightMax;
        /// <summary>
        /// Time.time before which CanThrow refuses; each throw sets it to the throw time plus the
        /// cooldown setting.
        /// </summary>
        private static float _cdUntil;
        private static float _regAt;          // next auto-regen time
        /// <summary>
        /// Only grows on rainbow throws and is reduced modulo the palette length when used, so it
        /// never needs resetting.
        /// </summary>
        private static int _colIdx;           // rotates through the colour list
        /// <summary>
        /// Set last in Init; the regen and throw half of Tick waits for it.
        /// </summary>
        private static bool _init;

        // key-press colours, hex strings - edit to your taste
        public static readonly string[] DEF_HEX = new string[]{"#FFDE1A","#FF2E29","#40FF47","#338CFF","#FFFFFF","#FF850D","#B847FF","#FF5CC2"};
        /// <summary>
        /// Per-slot fallback used when a hex string fails to parse; Colors starts as a copy so
        /// LoadColors can overwrite slots without touching these defaults.
        /// </summary>
        private static readonly Color[] DEF_COLORS = new Color[]{new Color(1f,0.87f,0.10f),new Color(1f,0.18f,0.16f),new Color(0.25f,1f,0.28f),new Color(0.20f,0.55f,1f),new Color(1f,1f,1f),new Color(1f,0.52f,0.05f),new Color(0.72f,0.28f,1f),new Color(1f,0.36f,0.76f)};
        public static Color[] Colors = (Color[])DEF_COLORS.Clone();
        /// <summary>
        /// LoadColors overwrites each name with the trimmed, upper-cased hex string, so after Init
        /// these words are replaced by hex codes.
        /// </summary>
        public static string[] ColorNames = new string[]{"YELLOW","RED","GREEN","BLUE","WHITE","ORANGE","PURPLE","PINK"};
        private static ConfigEntry<String>[] CC;
        private static ConfigEntry<int> CFix;
        /// <summary>
        /// Last joined hex signature seen by ColorGuard; starting as null makes the first poll
        /// reload. _colAt is the time of that poll.
        /// </summary>
        private static string _colSig;
        private static float _colAt;
        public static void Init(ConfigFile c)
        {
            Enabled    = LangHost.B(c, "enable", true);
            KThrow     = LangHost.B(c, "tk", KeyCode.X);
            CCooldown  = LangHost.B(c, "cd", 5f,  new AcceptableValueRange<float>(0f, 30f));
            CMax       = LangHost.B(c, "mx", 10,  new AcceptableValueRange<int>(1, 30));
            CRegen     = LangHost.B(c, "rg", 30f, new AcceptableValueRange<float>(2f, 300f));
            CSpeed     = LangHost.B(c, "sp", 6f,  new AcceptableValueRange<float>(1f, 20f));
            CLight     = LangHost.B(c, "lt", true);
                        CLightRange = LangHost.B(c, "lr", 14f,  new AcceptableValueRange<float>(3f, 40f));
            CLightPower = LangHost.B(c, "lp", 6.5f, new AcceptableValueRange<float>(0.5f, 25f));
            CLightMax   = LangHost.B(c, "lb", 16,   new AcceptableValueRange<int>(1, 60));
            CHud       = LangHost.B(c, "hud", true);
            KGrab      = LangHost.B(c, "gk", KeyCode.E);
            CGrabRange = LangHost.B(c, "gr", 3.5f,  new AcceptableValueRange<float>(1f, 12f));
            CGrabDist  = LangHost.B(c, "gd", 1.35f, new AcceptableValueRange<float>(0.5f, 4f));
            CGrabSpring= LangHost.B(c, "gs", 55f,   new AcceptableValueRange<float>(8f, 200f));
            CGrabDamp  = LangHost.B(c, "gp", 9f,    new AcceptableValueRange<float>(1f, 40f));
            CGrabThrow = LangHost.B(c, "gt", 11f,   new AcceptableValueRange<float>(2f, 30f));
            // Eight colour entries keyed c1..c8, each defaulting to its DEF_HEX string; an entry
            // that comes back null gets no event hookup, and LoadColors uses DEF_HEX for that
            // slot.
            CC = new ConfigEntry<String>[8];
            for (int ci = 0; ci < 8; ci++)
            {
                CC[ci] = LangHost.B(c, "c" + (ci + 1), DEF_HEX[ci]);
                if (CC[ci] != null) CC[ci].SettingChanged += OnColorChanged;
            }
            // 0 selects the rainbow cycle; 1..8 pins one palette slot.
            CFix = LangHost.B(c, "cfix", 0, new AcceptableValueRange<int>(0, 8));
            LoadColors();
            // Stock starts full, with the first regen one full interval ahead.
            _stock = CMax.Value;
            _regAt = Time.time + CRegen.Value;
            _init = true;
            GlowPlugin.LogInfo("glow init, stock=" + _stock + " max=" + CMax.Value + " colors=" + ColorNames[0] + "," + ColorNames[1] + " mode=" + ColFix);
        }

        /// <summary>
        /// The stick, item and grab updates run before the init, enabled and in-level checks; every
        /// one except GlowStick.TickAll swallows exceptions, so a failure there does not stop the
        /// rest.
        /// </summary>
        public static void Tick()
        {
            ColorGuard();
            GlowStick.TickAll();
            try { GlowItem.TickAll(); } catch { }
            try { GlowItem.Scan(); } catch { }
            try { GlowStick.GrabTick(); } catch { }
            if (!_init) return;
            if (!Enabled.Value) return;
            if (!GlowPlugin.InLevel()) return;
            // free stock over time (stops at max)
            if (_stock < CMax.Value)
            {
                // Example with a 30 s regen: at full stock the else branch keeps pushing _regAt to
                // now+30, so after a throw at t=150 the first refill lands at about t=180, then
                // every 30 s after that.
                if (Time.time >= _regAt)
                {
                    _stock++;
                    _regAt = Time.time + CRegen.Value;
                    GlowPlugin.LogInfo("glow regen -> " + _stock + "/" + CMax.Value);
                }
            }
            else _regAt = Time.time + CRegen.Value;
            // A key press only throws when CanThrow passes, so presses during cooldown or at zero
            // stock are ignored.
            if (CanThrow() && GlowPlugin.KeyDown(KThrow.Value)) Throw();
        }

        /// <summary>
        /// Requires stock above zero, an expired cooldown and a locked cursor.
        /// </summary>
        private static bool CanThrow()
        {
            if (_stock <= 0) return false;
            if (Time.time < _cdUntil) return false;
            if (Cursor.lockState != CursorLockMode.Locked) return false;
            return true;
        }

        /// <summary>
        /// Seconds until the cooldown ends, clamped at 0 once it has passed.
        /// </summary>
        public static float CooldownLeft()
        {
            float left = _cdUntil - Time.time;
            return left < 0f ? 0f : left;
        }

        private static void Throw()
        {
            Vector3 pos;
            // With no player position, nothing is spawned and neither stock nor cooldown is spent.
            if (!PlayerPos(out pos)) return;
            Camera cam = GlowPlugin.Cam();
            // Without a camera the throw goes along world forward.
            Vector3 dir = (cam != null ? cam.transform.forward : Vector3.forward);
            // colour: fixed pick (1..8) or rainbow cycle through all 8
            int ci;
            // Fixed mode 3 gives slot 2. In rainbow mode a _colIdx of 9 with eight colours gives
            // slot 1, and the index then moves to 10.
            if (ColFix > 0) { ci = Mathf.Clamp(ColFix - 1, 0, Colors.Length - 1); }
            else { ci = _colIdx % Colors.Length; _colIdx++; }
            Color col = Colors[ci];
            string cname = ColorNames[ci % ColorNames.Length];
            Vector3 start = GlowItem.FrontPoint(pos, dir);
            // With the default speed 6 and a level camera, this is 6 units/s forward plus 1.6
            // upward.
            Vector3 vel = dir * CSpeed.Value + Vector3.up * 1.6f;   // skims forward, arcs a little
            GlowStick.Spawn(start, vel, col, 0.55f, ci);
            _stock--;
            _cdUntil = Time.time + CCooldown.Value;
            GlowPlugin.LogInfo("glow throw " + cname + " left=" + _stock + "/" + CMax.Value + " alive=" + (GlowItem.All.Count + GlowStick.All.Count));
            // Disables the Light under every live GlowStick, including the one just spawned.
            if (!CLight.Value) KillLights();
        }

        private static void KillLights()
        {
            for (int i = 0; i < GlowStick.All.Count; i++)
            {
                GlowStick gs = GlowStick.All[i];
                if (gs == null) continue;
                Light l = gs.GetComponentInChildren<Light>();
                if (l != null) l.enabled = false;
            }
        }

        /// <summary>
        /// Tries PlayerAvatar.instance first and then LocalCtrl, swallowing exceptions from either;
        /// on false, v is left at zero.
        /// </summary>
        private static bool PlayerPos(out Vector3 v)
        {
            v = Vector3.zero;
            try
            {
                PlayerAvatar pa = PlayerAvatar.instance;
                if (pa != null) { v = pa.transform.position; return true; }
            }
            catch { }
            try
            {
                Component p = GlowPlugin.LocalCtrl();
                if (p != null) { v = p.transform.position; return true; }
            }
            catch { }
            return false;
        }

        // ---------------------------------------------------------------- settings accessors
        public static float LightRange { get { return CLightRange == null ? 14f : CLightRange.Value; } }
        public static float LightPower { get { return CLightPower == null ? 6.5f : CLightPower.Value; } }
        public static bool  LightOn    { get { return CLight == null || CLight.Value; } }
        public static int   LightBudget{ get { return CLightMax == null ? 16 : CLightMax.Value; } }
        // grab action
        public static bool IsEnabled   { get { return Enabled == null ? true : Enabled.Value; } }
        public static KeyCode GrabKeyRaw { get { return KGrab == null ? KeyCode.E : KGrab.Value; } }
        public static float GrabRange  { get { return CGrabRange == null ? 3.5f : CGrabRange.Value; } }
        public static float GrabDist   { get { return CGrabDist == null ? 1.35f : CGrabDist.Value; } }
        public static float GrabSpring { get { return CGrabSpring == null ? 55f : CGrabSpring.Value; } }
        public static float GrabDamp   { get { return CGrabDamp == null ? 9f : CGrabDamp.Value; } }
        public static float GrabThrowSpeed { get { return CGrabThrow == null ? 11f : CGrabThrow.Value; } }
        // hud accessors
        public static int Stock        { get { return _stock < 0 ? 0 : _stock; } }
        public static int MaxStock     { get { return CMax == null ? 10 : CMax.Value; } }
        public static bool HudOn       { get { return CHud == null || CHud.Value; } }
        /// <summary>
        /// Progress toward the next refill. With a 30 s interval and _regAt 20 s away, this gives 1
        /// - 20/30 ≈ 0.33; a full stock reports 1, and the near-zero guard avoids dividing by a
        /// tiny interval.
        /// </summary>
        public static float RegenFrac()
        {
            if (_stock >= MaxStock) return 1f;
            float total = CRegen != null ? CRegen.Value : 30f;
            if (total <= 0.01f) return 1f;
            return Mathf.Clamp01(1f - (_regAt - Time.time) / total);
        }
        // fixed colour pick (1..8). 0 = rainbow.
        public static int ColFix { get { return CFix == null ? 0 : CFix.Value; } }
        /// <summary>
        /// Repeats Throw's slot choice without advancing _colIdx, so the next colour can be
        /// previewed.
        /// </summary>
        private static int NextIdx()
        {
            if (ColFix > 0) return Mathf.Clamp(ColFix - 1, 0, Colors.Length - 1);
            return _colIdx % Colors.Length;
        }
        public static Color NextColor     { get { return Colors[NextIdx()]; } }
        public static string NextColorName{ get { return ColorNames[NextIdx() % ColorNames.Length]; } }

        private static void OnColorChanged(object sender, EventArgs e) { LoadColors(); }

        /// <summary>
        /// Accepts an optional leading # and either 3 or 6 hex digits, so "#F80" expands to
        /// "FF8800". Other lengths or non-hex characters return fb, and alpha is always 1.
        /// </summary>
        private static Color ParseHex(string raw, Color fb)
        {
            try
            {
                if (string.IsNullOrEmpty(raw)) return fb;
                string h = raw.Trim(); if (h.StartsWith("#")) h = h.Substring(1);
                if (h.Length == 3) h = "" + h[0] + h[0] + h[1] + h[1] + h[2] + h[2];
                if (h.Length != 6) return fb;
                int r = Convert.ToInt32(h.Substring(0,2), 16);
                int g = Convert.ToInt32(h.Substring(2,2), 16);
                int b = Convert.ToInt32(h.Substring(4,2), 16);
                return new Color(r/255f, g/255f, b/255f, 1f);
            }
            catch { return fb; }
        }

        /// <summary>
        /// Rebuilds every slot from its entry, falling back to DEF_HEX when the entry is missing.
        /// An empty string keeps the default hex as the name, while ParseHex returns the default
        /// colour.
        /// </summary>
        public static void LoadColors()
        {
            if (Colors == null) Colors = (Color[])DEF_COLORS.Clone();
            for (int i = 0; i < 8 && i < Colors.Length; i++)
            {
                ConfigEntry<string> e = (CC != null && i < CC.Length) ? CC[i] : null;
                string raw = e != null ? e.Value : DEF_HEX[i];
                Colors[i] = ParseHex(raw, DEF_COLORS[i]);
                ColorNames[i] = string.IsNullOrEmpty(raw) ? DEF_HEX[i] : raw.Trim().ToUpperInvariant();
            }
        }

        // failsafe: cheap signature poll so colours update even if SettingChanged is lost
        private static void ColorGuard()
        {
            if (CC == null) return;
            // Throttles the poll to at most once per second.
            if (Time.time - _colAt < 1f) return; _colAt = Time.time;
            StringBuilder sb = new StringBuilder(64);
            // The signature is all raw values joined with '|', with null entries contributing an
            // empty field, so any edit to any slot changes it.
            for (int j = 0; j < CC.Length; j++) sb.Append(CC[j] != null ? CC[j].Value : "").Append('|');
            string sig = sb.ToString();
            if (sig == _colSig) return; _colSig = sig;
            // LoadColors runs only when the signature differs, so an unchanged palette costs just
            // the string build.
            LoadColors();
            GlowPlugin.LogInfo("glow colors -> " + string.Join(",", ColorNames) + " mode=" + ColFix);
        }
    }
}
