/*
 * Hosts the plugin's Unity lifecycle: Awake initialises the language and glow-stick subsystems,
 * and Update drives them every frame with each call wrapped in its own try. It also keeps a debug
 * text file that is trimmed when it grows, and writes a status line to it about once per second.
 * Level detection combines the presence of a GameDirector with static bool methods on SemiFunc,
 * which are found by reflection and cached. Cam picks the enabled camera nearest the local player
 * from several sources and reuses that choice for one second.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

namespace GlowSticks
{
    [BepInPlugin(GUID, "GlowStick 荧光棒标记", VERSION)]
    public class GlowPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.branonix.glowstick";
        public const string VERSION = "1.1.1";

        /// <summary>
        /// Set in Awake; LogInfo and LogWarn do nothing while it is null.
        /// </summary>
        internal static GlowPlugin I;
        /// <summary>
        /// _cam is the last camera chosen by Cam and _camAt the Time.time of that choice; together
        /// they limit the camera search to once per second.
        /// </summary>
        static Camera _cam;
        static float _camAt;

        // tiny file logger
        static string _dbgPath; static int _dbgN; static float _stAt;
        /// <summary>
        /// Last results of SemiFunc's IsMainMenu, RunIsLobbyMenu and RunIsLevel, written by
        /// RefreshProbe and read by InLevel.
        /// </summary>
        static bool _mainMenuTrue, _lobbyMenuTrue, _runLevelTrue;
        /// <summary>
        /// _probe reads "?" until the first refresh; _probeAt starts at -99 so the first
        /// RefreshProbe call is never throttled, since Time.time begins near zero.
        /// </summary>
        static string _probe = "?"; static float _probeAt = -99f;
        // cached method lookups so the menu probe does not reflect every frame
        static readonly Dictionary<string, MethodInfo> _semiCache = new Dictionary<string, MethodInfo>();

        void Awake()
        {
            I = this;
            DbgReset();
            Dbg("boot", "awake v" + VERSION);
            // LangHost and Glow are initialised in separate try blocks, so a failed language setup
            // still lets Glow.Init run; each failure goes to both the BepInEx log and the debug
            // file.
            try { LangHost.Init(base.Config); Dbg("boot", "lang ok"); }
            catch (Exception e) { Logger.LogError("glow lang: " + e); Dbg("boot", "lang FAIL " + e.Message); }
            try { Glow.Init(base.Config); Dbg("boot", "glow ok"); }
            catch (Exception e) { Logger.LogError("glow init: " + e); Dbg("boot", "glow FAIL " + e.Message); }
            Logger.LogInfo("GlowStick v" + VERSION + " loaded");
        }

        static string DbgPath()
        {
            // The path is computed once and then reused; the BepInEx config folder is preferred,
            // then the plugin assembly's folder, then the working directory.
            if (_dbgPath != null) return _dbgPath;
            string dir = null;
            try { dir = BepInEx.Paths.ConfigPath; } catch { }
            if (string.IsNullOrEmpty(dir))
            {
                try { dir = Path.GetDirectoryName(typeof(GlowPlugin).Assembly.Location); } catch { }
            }
            if (string.IsNullOrEmpty(dir)) dir = ".";
            _dbgPath = Path.Combine(dir, "glow_dbg.txt");
            return _dbgPath;
        }
        static void DbgReset() { try { if (File.Exists(DbgPath())) File.Delete(DbgPath()); } catch { } }
        public static void Dbg(string tag, string msg)
        {
            try
            {
                string line = DateTime.Now.ToString("HH:mm:ss.fff") + " [" + tag + "] " + msg + "\n";
                File.AppendAllText(DbgPath(), line);
                // Every 256th line, when the low eight bits of the counter wrap to zero, the file
                // size is checked; above 400000 bytes the file is replaced by a marker plus the
                // current line. The size is not checked on the calls in between.
                if ((++_dbgN & 0xFF) == 0) { if (new FileInfo(DbgPath()).Length > 400000) File.WriteAllText(DbgPath(), "[trimmed]\n" + line); }
            }
            catch { /* deliberate: never break the game over a debug log */ }
        }

        /// <summary>
        /// Both helpers swallow any error, so callers can log from anywhere, even before Awake has
        /// run.
        /// </summary>
        internal static void LogInfo(string m) { try { if (I != null) I.Logger.LogInfo(m); } catch { } }
        internal static void LogWarn(string m) { try { if (I != null) I.Logger.LogWarning(m); } catch { } }

        void Update()
        {
            // Each step has its own try, so an exception in one still lets the later ones run in
            // the same frame; only Glow.Tick failures are reported.
            try { LangHost.MenuRefreshTick(); } catch { }
            // Pressing X writes a snapshot of level, stock, cooldown, cursor and enabled state to
            // the debug file.
            try { if (Input.GetKeyDown(KeyCode.X)) Dbg("key", "X pressed lvl=" + InLevel() + " stock=" + Glow.Stock + " cd=" + Glow.CooldownLeft() + " cursor=" + Cursor.lockState + " on=" + Glow.IsEnabled); } catch { }
            try { Glow.Tick(); } catch (Exception e) { LogWarn("glow tick: " + e.Message); Dbg("tick", "EX " + e.Message); }
            try { Net.Tick(); } catch { }
            try { DbgStatus(); } catch { }
        }
        static void DbgStatus()
        {
            // Throttled to at most one status line per second of game time.
            if (Time.time - _stAt < 1f) return;
            _stAt = Time.time;
            string scene = null;
            try { scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name; } catch { }
            bool av = false; try { av = PlayerAvatar.instance != null; } catch { }
            bool cam = false; try { cam = Cam() != null; } catch { }
            Dbg("st", "lvl=" + InLevel() + " " + Probe() + " scene=" + scene + " real=" + InRealLevel() + " av=" + av + " cam=" + cam + " hud=" + Glow.HudOn + " on=" + Glow.IsEnabled + " stock=" + Glow.Stock + "/" + Glow.MaxStock + " cursor=" + Cursor.lockState);
        }

        void OnGUI() { try { Hud.Draw(); } catch { } }

        /// <summary>True while a GameDirector exists.</summary>
        public static bool InRealLevel()
        {
            try { return GameDirector.instance != null; }
            catch { return false; }
        }

        /// <summary>Inside a level: a GameDirector exists and the run is not positively in a
        /// main-menu or lobby-menu state.</summary>
        public static bool InLevel()
        {
            // Without a GameDirector this returns false at once, before any probe runs.
            if (!InRealLevel()) return false;
            RefreshProbe();
            // RunIsLevel overrides both menu flags. If SemiFunc or its methods cannot be found,
            // every flag reads false and the result falls through to true. For example, mm=true
            // with runlvl=false gives false, while mm=true with runlvl=true gives true.
            if (_runLevelTrue) return true;
            if (_mainMenuTrue) return false;
            if (_lobbyMenuTrue) return false;
            // GameDirector is the live level singleton; fall back when semi cannot prove another state.
            return true;
        }
        public static string Probe() { return _probe; }
        // refresh at most once per second.
        static void RefreshProbe()
        {
            if (Time.time - _probeAt < 1f) return;
            _probeAt = Time.time;
            // The shop, lobby and menu-level results and the presence of SemiFunc only feed the
            // probe string; just three results are stored for InLevel.
            bool mm = SemiBool("IsMainMenu"), mlvl = SemiBool("MenuLevel"), semi = R.FindType("SemiFunc") != null;
            bool lbmenu = SemiBool("RunIsLobbyMenu"), runlevel = SemiBool("RunIsLevel"), shop = SemiBool("RunIsShop"), lobby = SemiBool("RunIsLobby");
            _mainMenuTrue = mm; _lobbyMenuTrue = lbmenu; _runLevelTrue = runlevel;
            // GameDirector's currentState is read by reflection, property first and then field,
            // for the probe text only. "null" means neither member was found or it held null, and
            // "EX:" carries the message of any exception.
            string gd = "?"; try { var g = GameDirector.instance; object st = null; if (g != null) { var t = g.GetType(); var p = t.GetProperty("currentState", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public); if (p != null) st = p.GetValue(g, null); else { var f = t.GetField("currentState", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public); if (f != null) st = f.GetValue(g); } } gd = st == null ? "null" : st.ToString(); } catch (Exception e) { gd = "EX:" + e.Message; }
            _probe = "semi=" + semi + " mm=" + mm + " lbmenu=" + lbmenu + " runlvl=" + runlevel + " shop=" + shop + " lobby=" + lobby + " mlvl=" + mlvl + " gd=" + gd + " cur=" + Cursor.lockState;
        }
        static bool SemiBool(string name)
        {
            try
            {
                // Lookups are cached per name, misses included, so a method absent on the first
                // probe stays absent. Only static methods without parameters match, public or not.
                if (!_semiCache.TryGetValue(name, out var m))
                {
                    var t = R.FindType("SemiFunc");
                    m = t == null ? null : t.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, System.Type.EmptyTypes, null);
                    _semiCache[name] = m;
                }
                if (m == null) return false;
                object v = m.Invoke(null, null);
                // A non-bool return, a null return or a thrown exception all count as false.
                return v is bool && (bool)v;
            }
            catch { return false; }
        }

        /// <summary>The live local PlayerController (PlayerController.instance), via reflection.</summary>
        public static Component LocalCtrl()
        {
            try
            {
                Type t = R.FindType("PlayerController"); if (t == null) return null;
                PropertyInfo pi = t.GetProperty("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                // A property that returns null falls through to a field of the same name; a value
                // that is not a Component yields null.
                if (pi != null) { var v = pi.GetValue(null); if (v != null) return v as Component; }
                FieldInfo fi = t.GetField("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (fi != null) return fi.GetValue(null) as Component;
            }
            catch { }
            return null;
        }

        public static Camera Cam()
        {
            // Returns the cached camera for up to one second; a destroyed camera fails Unity's
            // null check, so a fresh search runs.
            if (_cam != null && Time.time - _camAt < 1f) return _cam;
            _camAt = Time.time; _cam = null;

            // The player position comes from PlayerAvatar, or else from the PlayerController; have
            // records whether either one was found.
            Vector3 player = Vector3.zero; bool have = false;
            try { var pa = PlayerAvatar.instance; if (pa != null) { player = pa.transform.position; have = true; } } catch { }
            if (!have) { try { var lc = LocalCtrl(); if (lc != null) { player = lc.transform.position; have = true; } } catch { } }

            // Candidates are collected in order of preference and may repeat; a duplicate only
            // costs an extra comparison.
            var seen = new List<Camera>(12);

            // 1) cameraGameObject and its children
            try
            {
                var lc = LocalCtrl();
                if (lc != null)
                {
                    var cgo = R.Get(lc, "cameraGameObject") as GameObject;
                    if (cgo != null)
                    {
                        var c = cgo.GetComponent<Camera>(); if (c != null) seen.Add(c);
                        var kids = cgo.GetComponentsInChildren<Camera>(true);
                        for (int i = 0; i < kids.Length; i++) if (kids[i] != null) seen.Add(kids[i]);
                    }
                }
            }
            catch { }

            // 2) MainCamera / Camera.main
            try { var t = R.FindType("SemiFunc"); if (t != null) { var mi = t.GetMethod("MainCamera", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static); if (mi != null) { var c = mi.Invoke(null, null) as Camera; if (c != null) seen.Add(c); } } } catch { }
            try { if (Camera.main != null) seen.Add(Camera.main); } catch { }

            // 3) scan every camera
            try { var all = Camera.allCameras; for (int i = 0; i < all.Length; i++) if (all[i] != null) seen.Add(all[i]); } catch { }

            Camera best = null; float bd = 99999f;
            for (int i = 0; i < seen.Count; i++)
            {
                Camera c = seen[i];
                if (c == null || !c.enabled) continue;
                try { if (!c.gameObject.activeInHierarchy) continue; } catch { }
                // Without a player position every distance is 0, so the first enabled, active
                // candidate in collection order wins, because a later tie never replaces it. With
                // a position, a camera 3 m away beats one at 5 m, and one at 9 m is skipped.
                float d = have ? Vector3.Distance(c.transform.position, player) : 0f;
                if (have && d > 8f) continue; // skip cameras far from the player
                if (d < bd) { bd = d; best = c; }
            }
            // The fallback ignores enabled and active state and the 8 m limit, and takes the
            // nearest non-null candidate. If best is still null, nothing is reused and the next
            // call searches again.
            if (best == null)
            {
                // nothing within 8 m: take whatever is closest
                for (int i = 0; i < seen.Count; i++)
                {
                    Camera c = seen[i]; if (c == null) continue;
                    float d = have ? Vector3.Distance(c.transform.position, player) : 0f;
                    if (d < bd) { bd = d; best = c; }
                }
            }
            _cam = best;
            return _cam;
        }

        public static bool KeyDown(KeyCode k)
        {
            // KeyCode.None is treated as an unbound key and is never queried.
            if (k == KeyCode.None) return false;
            try { return Input.GetKeyDown(k); } catch { return false; }
        }

    }
}
