/*
 * Spawns a glowing throwable by instantiating an existing prefab as a "shell", then tints its
 * materials, disables its grenade and equip components, and adds a halo quad and a point light.
 * PickPath builds a ranked list of resource ids once, from the MultiplayerPool ResourceCache, live
 * scene PhotonViews and Item assets, falling back to loaded asset bundles only when those find
 * nothing. Spawn walks that list from the last index that worked until an instantiate succeeds.
 * Dressed sticks join the static All list, which Trim caps at MaxAlive by destroying the oldest.
 * Scan dresses other clients' sticks by the MARK in their instantiation data, and TickAll must run
 * every frame to apply the deferred throw, face halos to the camera and toggle lights.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace GlowSticks
{
    /// Physical throwable glow stick.
    /// Shell = candidates ordered by name rank (long prefer, explosives banned).
    internal class GlowItem : MonoBehaviour
    {
        /// <summary>
        /// Sent as element 0 of the instantiation data; Scan compares data[0] against it to
        /// recognise sticks spawned by other clients.
        /// </summary>
        public const string MARK = "yangs";

        /// <summary>
        /// Ordered oldest first: Dress appends and Trim removes from index 0. TickAll drops entries
        /// whose GameObject has been destroyed.
        /// </summary>
        public static readonly List<GlowItem> All = new List<GlowItem>();

        public Color color = Color.white;

        /// <summary>
        /// Both are filled in by Build, pv from this object or a parent, rb from this object or a
        /// child.
        /// </summary>
        public PhotonView pv;
        public Rigidbody rb;

        private Transform _halo;
        private Material _bodyMat;
        private Material _haloMat;
        private Light _light;
        /// <summary>
        /// Launch velocity set by Spawn before Build runs. It stays zero for sticks dressed by
        /// Scan, so those are never pushed and never request ownership.
        /// </summary>
        private Vector3 _vel;
        /// <summary>
        /// Set once the velocity has been written to rb, so the throw is applied a single time.
        /// </summary>
        private bool _velDone;
        private float _haloPulse;
        /// <summary>
        /// Makes Build run only once per component.
        /// </summary>
        private bool _built;
        /// <summary>
        /// True when the shell had at least one renderer; when false Build adds its own cylinder
        /// body.
        /// </summary>
        private bool _hasShell;

        /// First shell candidate and how many more follow.
        public static string PathLog = "-";

        // ---- path picking ------------------------------------------------

        private static readonly string[] Prefer = {
            "grenadestun", "stungrenade", "stung", "stun", "itemgrenade", "grenade",
            "itemlight", "flashlight", "battery", "rubberduck", "duck", "candy", "cone"
        };
        /// <summary>
        /// Matched as substrings after lowercasing and removing spaces and underscores. Any match
        /// keeps a path out of the candidates and ranks it -1000.
        /// </summary>
        private static readonly string[] Banish =
            { "explosive", "ducttape", "human", "mine", "molotov", "shockwave" };

        /// <summary>
        /// Resolved once by TryTypes; a null result is not looked up again.
        /// </summary>
        private static Type _tItem;
        private static Type _tAttr;
        private static bool _typesTried;
        /// <summary>
        /// Time.time before which Scan returns at once, giving one scan per 0.6 s at most.
        /// </summary>
        private static float _scanAt;

        /// <summary>
        /// Filled once by PickPath and returned by reference. While it holds entries, later
        /// PickPath calls reuse it and never rescan.
        /// </summary>
        private static readonly List<string> _cands = new List<string>();
        /// <summary>
        /// Checked by Trim each time Dress runs, so a lowered value takes effect on the next spawn
        /// or remote dress.
        /// </summary>
        public static int MaxAlive = 26;

        private static Type _tPool;
        /// <summary>
        /// Index in _cands of the shell that last instantiated; Spawn starts there, and NextPath
        /// advances it.
        /// </summary>
        private static int _candIdx;

        /// <summary>
        /// Example: "Items/Item Mine_Explosive" normalises to "items/itemmineexplosive", contains
        /// "mine", and is banned.
        /// </summary>
        private static bool Banned(string path)
        {
            // Null or empty paths count as banned so they never become candidates.
            if (string.IsNullOrEmpty(path)) return true;
            string s = path.ToLower().Replace(" ", "").Replace("_", "");
            for (int i = 0; i < Banish.Length; i++)
                if (s.IndexOf(Banish[i], StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>
        /// The flag is set before the lookups, so a failed lookup is not retried on a later call.
        /// </summary>
        private static void TryTypes()
        {
            if (_typesTried) return;
            _typesTried = true;
            try { _tAttr = FindTypeByName("ItemAttributes", false); } catch { }
            // The Item type must derive from ScriptableObject, so a component or other class that
            // happens to be named Item is not taken.
            try { _tItem = FindTypeByName("Item", true); } catch { }
        }

        /// Scans every loaded assembly; assemblies whose GetTypes() throws are skipped.
        private static Type FindTypeByName(string name, bool mustBeSO)
        {
            try
            {
                Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
                for (int a = 0; a < asms.Length; a++)
                {
                    Type[] all;
                    // Assemblies that cannot list their types are skipped instead of ending the
                    // scan.
                    try { all = asms[a].GetTypes(); } catch { continue; }
                    for (int i = 0; i < all.Length; i++)
                    {
                        Type t = all[i];
                        // The first match in assembly load order wins; later types with the same
                        // name are ignored.
                        if (t == null || t.Name != name) continue;
                        if (mustBeSO && !typeof(ScriptableObject).IsAssignableFrom(t)) continue;
                        return t;
                    }
                }
            }
            catch { }
            // Null both when no type matches and when the scan itself throws.
            return null;
        }

        /// <summary>
        /// Returns the ResourcePath string found through the item's "prefab" member, or null if
        /// either link is missing, is not a string, or the lookup throws.
        /// </summary>
        private static string PathOf(object item)
        {
            try
            {
                object pref = R.Get(item, "prefab");
                if (pref == null) return null;
                return R.Get(pref, "ResourcePath") as string;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Prefers a non-empty itemName, then the Unity object name, and returns "?" when both are
        /// unavailable.
        /// </summary>
        private static string NameOf(object item)
        {
            try
            {
                string n = R.Get(item, "itemName") as string;
                if (!string.IsNullOrEmpty(n)) return n;
            }
            catch { }
            try
            {
                UnityEngine.Object o = item as UnityEngine.Object;
                if (o != null) return o.name;
            }
            catch { }
            return "?";
        }

        /// <summary>
        /// Rejects null, paths under 4 characters, banned paths and exact duplicates
        /// (case-sensitive), so insertion order is first-come.
        /// </summary>
        private static void AddCand(List<string> list, string p)
        {
            if (string.IsNullOrEmpty(p)) return;
            if (p.Length < 4) return;
            if (Banned(p)) return;
            if (list.Contains(p)) return;
            list.Add(p);
        }

        /// <summary>
        /// The first Prefer entry found sets the rank to 100 - 6 * index. "Items/Item Grenade Stun"
        /// becomes "items/itemgrenadestun", matches "grenadestun" and scores 100. "Item Flashlight"
        /// misses the earlier entries and matches "flashlight" at index 7 for 58. Paths with no
        /// Prefer hit fall back to 20 for "item", 10 for "prop", otherwise 0.
        /// </summary>
        private static int RankOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return 0;
            string s = path.ToLower().Replace(" ", "").Replace("_", "");
            // Checked before the Prefer loop, so a banned path scores -1000 even if it contains a
            // preferred word.
            if (Banned(path)) return -1000;
            for (int i = 0; i < Prefer.Length; i++)
                if (s.IndexOf(Prefer[i], StringComparison.Ordinal) >= 0) return 100 - i * 6;
            if (s.IndexOf("item") >= 0) return 20;
            if (s.IndexOf("prop") >= 0) return 10;
            return 0;
        }

        /// <summary>
        /// Follows prefab, then bundle, then name, and returns the bundle name only when it is a
        /// non-empty string.
        /// </summary>
        private static string BundleNameOf(object item)
        {
            try
            {
                object pref = R.Get(item, "prefab");
                if (pref == null) return null;
                object bundle = R.Get(pref, "bundle");
                if (bundle == null) return null;
                object n = R.Get(bundle, "name");
                if (n is string && !string.IsNullOrEmpty((string)n)) return (string)n;
            }
            catch { }
            return null;
        }

        /// ResourceCache keys = resource ids usable for Photon instantiate.
        private static void CollectPoolKeys(List<string> outList)
        {
            try
            {
                // The type is cached once found; a null result is looked up again on the next
                // call.
                if (_tPool == null) _tPool = R.FindType("MultiplayerPool");
                if (_tPool == null) { LogWarn("glow item: no MultiplayerPool type"); return; }
                // Tries three places in order for the cache: a static ResourceCache, ResourceCache
                // on a static instance or Instance, then on a pool object found in the scene.
                object cache = R.Static(_tPool, "ResourceCache");
                if (cache == null)
                {
                    object inst = R.Static(_tPool, "instance") ?? R.Static(_tPool, "Instance");
                    if (inst != null) cache = R.Get(inst, "ResourceCache");
                }
                if (cache == null)
                {
                    try
                    {
                        UnityEngine.Object pool = UnityEngine.Object.FindObjectOfType(_tPool);
                        if (pool != null) cache = R.Get(pool, "ResourceCache");
                    }
                    catch { }
                }
                // Any IDictionary is accepted; only its non-empty string keys are offered as
                // candidates.
                IDictionary d = cache as IDictionary;
                if (d == null) { LogWarn("glow item: ResourceCache unavailable"); return; }
                int ct = 0;
                foreach (object k in d.Keys)
                {
                    string s = k as string; if (string.IsNullOrEmpty(s)) continue;
                    // ct counts keys offered to AddCand, including ones it rejects, so the logged
                    // number can exceed the number actually added.
                    AddCand(outList, s); ct++;
                }
                LogInfo("glow item: pool keys = " + ct.ToString());
            }
            catch (Exception e) { LogWarn("glow item: pool cache fail " + e.Message); }
        }

        /// Loaded asset bundles - AssetBundles/{bundle}/{asset.prefab} ids.
        private static void CollectBundleIds(List<string> outList)
        {
            try
            {
                Type tbundle = R.FindType("AssetBundle");
                if (tbundle == null) { LogWarn("glow item: no AssetBundle type"); return; }
                // Looked up by reflection as a public static method and invoked with no target.
                MethodInfo gm = tbundle.GetMethod("GetAllLoadedAssetBundles",
                    BindingFlags.Public | BindingFlags.Static);
                if (gm == null) { LogWarn("glow item: no GetAllLoadedAssetBundles"); return; }
                IEnumerable loaded = gm.Invoke(null, null) as IEnumerable;
                if (loaded == null) return;
                int nb = 0, ni = 0;
                foreach (object b in loaded)
                {
                    if (b == null) continue;
                    string[] names = R.Call(b, "GetAllAssetNames", new object[0]) as string[];
                    if (names == null || names.Length == 0) continue;
                    // Counts bundles that report at least one asset name, even if their name turns
                    // out to be empty below.
                    nb++;
                    string bn = R.Get(b, "name") as string;
                    if (string.IsNullOrEmpty(bn)) continue;
                    for (int i = 0; i < names.Length; i++)
                    {
                        string an = names[i];
                        if (string.IsNullOrEmpty(an)) continue;
                        // Only prefab assets can be instantiated as a shell.
                        if (!an.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) continue;
                        // item-like assets only: keeps candidate count sane
                        string al = an.ToLower();
                        if (al.IndexOf("item") < 0 && al.IndexOf("prop") < 0 &&
                            al.IndexOf("duck") < 0 && al.IndexOf("candy") < 0 &&
                            al.IndexOf("cone") < 0 && al.IndexOf("light") < 0) continue;
                        // ni counts only ids AddCand really added, found by comparing the list
                        // size before and after.
                        int before = outList.Count;
                        // Builds the id as "AssetBundles/{bundle name}/{asset name}", the same
                        // shape PickPath builds from Item assets.
                        AddCand(outList, "AssetBundles/" + bn + "/" + an);
                        if (outList.Count > before) ni++;
                    }
                }
                LogInfo("glow item: bundles = " + nb.ToString() + " ids = " + ni.ToString());
            }
            catch (Exception e) { LogWarn("glow item: bundle scan fail " + e.Message); }
        }

        /// Photon ids already present in the current scene (PhysGrabObject).
        private static void CollectSceneIds(List<string> outList)
        {
            try
            {
                Type tph = R.FindType("PhysGrabObject");
                if (tph == null) return;
                // FindObjectsOfType returns only active loaded objects, so this reflects objects
                // live in the scene.
                UnityEngine.Object[] all = UnityEngine.Object.FindObjectsOfType(tph);
                int ct = 0;
                for (int k = 0; k < all.Length; k++)
                {
                    Component c = all[k] as Component; if (c == null) continue;
                    // The PhotonView may sit on a parent of the grab object's component.
                    PhotonView pv = c.GetComponentInParent<PhotonView>(); if (pv == null) continue;
                    object pd = R.Get(pv, "PrefabData"); if (pd == null) continue;
                    string path = null;
                    try
                    {
                        Type t = pd.GetType();
                        // Every string field of PrefabData is checked in reflection order; the
                        // first value starting with "AssetBundles/" or "Items/" is taken as the
                        // id.
                        FieldInfo[] fs = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        for (int i = 0; i < fs.Length; i++)
                        {
                            if (fs[i].FieldType != typeof(string)) continue;
                            string v = fs[i].GetValue(pd) as string;
                            if (string.IsNullOrEmpty(v)) continue;
                            if (v.StartsWith("AssetBundles/") || v.StartsWith("Items/")) { path = v; break; }
                        }
                    }
                    catch { }
                    if (path != null) { AddCand(outList, path); ct++; }
                }
                if (ct > 0) LogInfo("glow item: scene ids = " + ct.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Returns the shared _cands list; callers index into it and must not modify it.
        /// </summary>
        public static List<string> PickPath()
        {
            if (_cands.Count > 0) return _cands;

            List<string> list = new List<string>();

            // 1) Game resource cache + live scene ids.
            CollectPoolKeys(list);
            // Pool keys are collected before scene ids, and both before Item assets, which sets
            // list order for the list[0] fallback below.
            CollectSceneIds(list);

            // 2) Runtime Item assets + bundle.
            try
            {
                TryTypes();
                if (_tItem != null)
                {
                    // FindObjectsOfTypeAll also returns loaded assets that are not in the scene.
                    UnityEngine.Object[] items = Resources.FindObjectsOfTypeAll(_tItem);
                    for (int i = 0; i < items.Length; i++)
                    {
                        UnityEngine.Object o = items[i];
                        if (o == null) continue;
                        string p = PathOf(o);
                        if (string.IsNullOrEmpty(p)) continue;
                        string bundle = BundleNameOf(o);
                        // Item assets whose prefab has no bundle name contribute no candidate.
                        if (!string.IsNullOrEmpty(bundle))
                            AddCand(list, "AssetBundles/" + bundle + "/" + p);
                    }
                }
            }
            catch { }

            // The bundle scan runs only when every other source came up empty.
            if (list.Count == 0) CollectBundleIds(list);

            // Returning the still-empty _cands means the next PickPath call scans all sources
            // again.
            if (list.Count == 0)
            {
                PathLog = "(no candidate)";
                LogWarn("glow item: no candidate");
                return _cands;
            }
            // best rank first, ties -> path
            List<KeyValuePair<int, string>> rk = new List<KeyValuePair<int, string>>();
            // The key is the negated rank so an ascending sort puts the best rank first: a stun
            // grenade (100) gets key -100 and sorts before a flashlight at -58.
            for (int i = 0; i < list.Count; i++) rk.Add(new KeyValuePair<int, string>(-RankOf(list[i]), list[i]));
            rk.Sort(delegate (KeyValuePair<int, string> x, KeyValuePair<int, string> y)
            {
                if (x.Key != y.Key) return x.Key.CompareTo(y.Key); // ascending: negated rank = big rank first
                // Equal ranks are ordered by ordinal path comparison, so the order does not depend
                // on collection order.
                return string.CompareOrdinal(x.Value, y.Value);
            });
            // At most 24 shells are kept.
            int use = 24;
            for (int i = 0; i < rk.Count && i < use; i++)
            {
                // Stops at the first path ranked 0 or lower, so only positively ranked paths are
                // kept.
                if (rk[i].Key >= 0) break;
                _cands.Add(rk[i].Value);
            }
            // When no path ranked above 0, the first collected path becomes the only shell;
            // AddCand has already excluded banned ones.
            if (_cands.Count == 0) _cands.Add(list[0]);

            // Example: three candidates give "<first path> (+2 more)".
            PathLog = _cands[0] + " (+" + (_cands.Count - 1).ToString() + " more)";
            LogInfo("glow item: shell candidates = " + _cands.Count.ToString());
            for (int i = 0; i < _cands.Count && i < 10; i++) LogInfo("  shell[" + i.ToString() + "] " + _cands[i]);
            return _cands;
        }

        /// Shell failed -> next candidate.
        private static string NextPath()
        {
            // The index advances before the bounds checks, so it keeps growing even when null is
            // returned.
            _candIdx++;
            LogWarn("glow item: shell failed, retry #" + _candIdx.ToString());
            if (_cands.Count == 0) return null;
            if (_candIdx >= _cands.Count) return null;
            return _cands[_candIdx];
        }

        // ---- spawn point: in front of the player, clear of colliders ------

        public static Vector3 FrontPoint(Vector3 basePos, Vector3 fwd)
        {
            Vector3 up = Vector3.up;
            // Default clearance used when no player capsule is found.
            float radius = 0.45f;
            try
            {
                PlayerAvatar av = PlayerAvatar.instance;
                if (av != null)
                {
                    CapsuleCollider cap = av.GetComponentInChildren<CapsuleCollider>();
                    if (cap != null)
                    {
                        float sx = Mathf.Abs(av.transform.lossyScale.x);
                        float sz = Mathf.Abs(av.transform.lossyScale.z);
                        float k = Mathf.Max(sx, sz);
                        // A scale factor below 0.2 or above 1.6 is treated as 1; a 0.4 capsule
                        // radius at scale 2 stays 0.4.
                        if (k < 0.2f || k > 1.6f) k = 1f;
                        // The clearance is kept between 0.3 and 0.9 m.
                        radius = Mathf.Clamp(cap.radius * k, 0.3f, 0.9f);
                    }
                }
            }
            catch { }
            try
            {
                // The camera's forward replaces the fwd argument whenever a camera is available.
                Camera cam = GlowPlugin.Cam();
                if (cam != null) fwd = cam.transform.forward;
            }
            catch { }
            // Flattening keeps the spawn level with the player; looking straight up or down would
            // leave almost nothing, so world forward is used.
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();

            // Search grid: rows at 0.95, 1.25 and 1.55 m above basePos, each trying six distances
            // from dist to dist + 1.1 m. With the default radius 0.45, dist is 1.0, so points run
            // 1.0 to 2.1 m ahead, and the first spot clear within 0.34 m wins.
            Vector3 origin = basePos + up * 0.95f;
            float dist = radius + 0.55f;
            for (int h = 0; h < 3; h++)
            {
                Vector3 row = origin + up * (0.3f * h);
                for (int s = 0; s < 6; s++)
                {
                    Vector3 p = row + fwd * (dist + 0.22f * s);
                    if (Free(p, 0.34f)) return p;
                }
            }
            // If every grid point is blocked, the stick spawns straight above basePos (2.3 m with
            // the default radius) without a clearance check.
            return basePos + up * (1.3f + dist);
        }

        private static bool Free(Vector3 p, float r)
        {
            try
            {
                // Layer mask -1 tests all layers; trigger colliders are ignored.
                Collider[] hits = Physics.OverlapSphere(p, r, -1, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits.Length; i++)
                {
                    Collider c = hits[i];
                    if (c == null) continue;
                    // Colliders belonging to any PlayerAvatar, including other players, do not
                    // block a spot.
                    if (IsPlayer(c)) continue;
                    return false;
                }
                return true;
            }
            catch { return true; }
        }

        private static bool IsPlayer(Component c)
        {
            if (c == null) return false;
            // True when the collider or any parent carries a PlayerAvatar.
            try { return c.GetComponentInParent<PlayerAvatar>() != null; } catch { }
            return false;
        }

        // ---- spawn ---------------------------------------------------------

        public static GameObject Spawn(Vector3 pos, Vector3 vel, int colIdx)
        {
            List<string> paths = PickPath();
            if (paths == null || paths.Count == 0)
            {
                LogWarn("glow item: no shell path at all");
                return null;
            }
            GameObject go = null;
            // Starts at the shell that last worked; an out-of-range index restarts at 0.
            int start = _candIdx;
            if (start < 0 || start >= paths.Count) start = 0;
            for (int i = 0; i < paths.Count; i++)
            {
                int idx = start + i;
                // Only candidates from start to the end are tried; those before start are not
                // retried in this call.
                if (idx >= paths.Count) break;
                string path = paths[idx];
                // MARK and the colour index ride along with the spawn so Scan on other clients can
                // find and tint the stick.
                object[] data = new object[] { MARK, colIdx };
                try
                {
                    if (PhotonNetwork.InRoom)
                    {
                        // The shell faces along its launch velocity, or up when it is nearly
                        // still.
                        Quaternion rot = Quaternion.LookRotation(vel.sqrMagnitude > 0.01f ? vel.normalized : Vector3.up);
                        // Only the master client may make a room object, which is not tied to the
                        // local player; any other client makes one it owns. Trim can destroy either
                        // through PhotonNetwork.Destroy.
                        go = PhotonNetwork.IsMasterClient ? PhotonNetwork.InstantiateRoomObject(path, pos, rot, 0, data)
                            : PhotonNetwork.Instantiate(path, pos, rot, 0, data);
                    }
                    else
                    {
                        // Outside a room the prefab is loaded through Resources and instantiated
                        // locally with identity rotation, without any network object.
                        GameObject prefab = Resources.Load<GameObject>(path);
                        if (prefab != null) go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                    }
                }
                catch (Exception e)
                {
                    LogWarn("glow item: spawn ex " + e.GetType().Name + " " + path + " : " + e.Message);
                    go = null;
                }
                if (go != null)
                {
                    // A success at a new index becomes the start point for later spawns.
                    if (idx != _candIdx)
                    {
                        _candIdx = idx;
                        LogInfo("glow item: shell locked -> " + path);
                    }
                    break;
                }
                LogWarn("glow item: spawn returned null for " + path);
            }
            // When every tried shell failed, null is returned and _candIdx is left unchanged.
            if (go == null) return null;
            // _vel is set before Dress runs Build, so Build takes ownership for the throw. The
            // throw itself is applied later, in Tick.
            go.AddComponent<GlowItem>()._vel = vel;
            // Dress finds the component added just above instead of adding a second one.
            Dress(go, colIdx);
            LogInfo("glow item: spawned " + go.name + " at " + pos.ToString("F2"));
            return go;
        }

        /// <summary>
        /// Shared by Spawn and Scan: adds or reuses the component, sets the colour, builds visuals
        /// and registers the stick.
        /// </summary>
        private static GlowItem Dress(GameObject go, int colIdx)
        {
            if (go == null) return null;
            GlowItem it = null; try { it = go.GetComponent<GlowItem>(); } catch { }
            if (it == null) it = go.AddComponent<GlowItem>();
            // The colour index wraps around the palette; with five colours, index 7 selects colour
            // 2.
            int idx = colIdx % Glow.Colors.Length;
            it.color = Glow.Colors[idx];
            it.Build();
            // Build runs before the stick joins All, and Trim then evicts the oldest sticks beyond
            // MaxAlive.
            if (!All.Contains(it)) All.Add(it);
            Trim();
            return it;
        }

        private void Build()
        {
            if (_built) return;
            _built = true;

            // tint the native shell
            int shown = 0;
            try
            {
                // Inactive renderers are included, and disabled ones are switched on so the shell
                // is visible.
                Renderer[] rs = GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rs.Length; i++)
                {
                    Renderer r = rs[i]; if (r == null) continue;
                    try { if (!r.enabled) r.enabled = true; } catch { }
                    shown++;
                    Material[] mats = null;
                    // Reading materials gives this renderer its own copies, so tinting does not
                    // change other objects that share the material.
                    try { mats = r.materials; } catch { }
                    if (mats == null) continue;
                    for (int j = 0; j < mats.Length; j++)
                    {
                        Material m = mats[j]; if (m == null) continue;
                        try
                        {
                            if (m.HasProperty("_EmissionColor"))
                            {
                                m.EnableKeyword("_EMISSION");
                                // Emission uses the stick colour with alpha 1, scaled by 1.6 for a
                                // brighter glow.
                                m.SetColor("_EmissionColor", new Color(color.r, color.g, color.b, 1f) * 1.6f);
                            }
                            // An empty emission map is filled with the main texture so emission
                            // follows the shell's texture.
                            if (m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") == null)
                            {
                                Texture main = m.GetTexture("_MainTex");
                                if (main != null) m.SetTexture("_EmissionMap", main);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // A shell counts as visible when it had any renderer, even one without an emission
            // property.
            _hasShell = shown > 0;

            // defuse the shell: no grenade logic, not equippable
            try
            {
                // Grenade components are disabled and their isActive and isSpawnedGrenade fields
                // cleared; equippable components are disabled. Each step has its own try, so a
                // missing field does not stop the rest.
                Type tg = R.FindType("ItemGrenade");
                if (tg != null)
                {
                    Component[] gs = GetComponentsInChildren(tg, true);
                    for (int i = 0; i < gs.Length; i++)
                    {
                        MonoBehaviour mb = gs[i] as MonoBehaviour;
                        if (mb != null) { try { mb.enabled = false; } catch { } }
                        try { R.Set(gs[i], "isActive", false); } catch { }
                        try { R.Set(gs[i], "isSpawnedGrenade", false); } catch { }
                    }
                }
                Type te = R.FindType("ItemEquippable");
                if (te != null)
                {
                    Component[] es = GetComponentsInChildren(te, true);
                    for (int i = 0; i < es.Length; i++)
                    {
                        MonoBehaviour mb = es[i] as MonoBehaviour;
                        if (mb != null) { try { mb.enabled = false; } catch { } }
                    }
                }
            }
            catch (Exception e) { LogWarn("glow item: defuse fail " + e.Message); }

            try
            {
                // Fetched after the shell is dressed; Tick and Trim need pv for ownership checks
                // and Tick needs rb for the throw.
                pv = GetComponent<PhotonView>();
                if (pv == null) pv = GetComponentInParent<PhotonView>();
            }
            catch { }
            try
            {
                rb = GetComponent<Rigidbody>();
                if (rb == null) rb = GetComponentInChildren<Rigidbody>();
            }
            catch { }

            // fallback body when the shell has nothing visible
            if (!_hasShell)
            {
                try
                {
                    GameObject body = new GameObject("yanvis");
                    body.transform.SetParent(transform, false);
                    body.AddComponent<MeshFilter>().sharedMesh = GlowMesh.Cylinder(0.033f, 0.32f, 12);
                    MeshRenderer mr = body.AddComponent<MeshRenderer>();
                    _bodyMat = GlowMesh.Mat("YanItemBody", null, Color.white, 3100);
                    // The colour is applied only if the material has a _Color property.
                    if (_bodyMat.HasProperty("_Color")) _bodyMat.SetColor("_Color", color);
                    mr.sharedMaterial = _bodyMat;
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                }
                catch (Exception e) { LogWarn("glow item: body fail " + e.Message); }
            }

            try
            {
                float range = Glow.LightRange;
                GameObject halo = new GameObject("halo");
                halo.transform.SetParent(transform, false);
                halo.AddComponent<MeshFilter>().sharedMesh = GlowMesh.Quad();
                MeshRenderer hr = halo.AddComponent<MeshRenderer>();
                // Alpha 0.55 is the centre of the pulse Tick applies later.
                Color hc = new Color(color.r, color.g, color.b, 0.55f);
                _haloMat = GlowMesh.Mat("YanItemHalo", GlowMesh.Halo(), hc, 3200);
                hr.sharedMaterial = _haloMat;
                hr.shadowCastingMode = ShadowCastingMode.Off;
                hr.receiveShadows = false;
                _halo = halo.transform;
                // Halo size is 20% of the light range, kept between 1.2 and 6: range 10 gives 2,
                // range 40 gives 6.
                _halo.localScale = Vector3.one * Mathf.Clamp(range * 0.2f, 1.2f, 6f);
            }
            catch { }

            try
            {
                GameObject lo = new GameObject("light");
                lo.transform.SetParent(transform, false);
                Light l = lo.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = color;
                // Range and power are copied once here; later changes to Glow.LightRange or
                // LightPower do not reach existing sticks, while LightOn is read again in Tick.
                l.range = Glow.LightRange;
                l.intensity = Glow.LightPower;
                l.shadows = LightShadows.None;
                l.renderMode = LightRenderMode.ForcePixel;
                _light = l;
                _light.enabled = Glow.LightOn;
            }
            catch (Exception e) { LogWarn("glow item: light fail " + e.Message); }

            // Only the thrower (non-zero _vel) requests ownership, so it can set the velocity
            // itself in Tick.
            if (_vel.sqrMagnitude > 0.01f)
            {
                try
                {
                    if (PhotonNetwork.InRoom && pv != null && !pv.IsMine)
                        pv.TransferOwnership(PhotonNetwork.LocalPlayer);
                }
                catch { }
            }
        }

        /// Dress glow sticks spawned by other clients.
        public static void Scan()
        {
            if (Time.time < _scanAt) return;
            _scanAt = Time.time + 0.6f;
            try
            {
                // FindObjectsOfTypeAll also returns inactive views.
                PhotonView[] views = Resources.FindObjectsOfTypeAll<PhotonView>();
                for (int i = 0; i < views.Length; i++)
                {
                    PhotonView pv = views[i]; if (pv == null) continue;
                    object[] data = null;
                    try { data = pv.InstantiationData; } catch { }
                    // Only views whose first data element equals MARK are sticks.
                    if (data == null || data.Length == 0 || !(data[0] is string) || (string)data[0] != MARK) continue;
                    GameObject go = pv.gameObject; if (go == null) continue;
                    // Sticks already carrying a GlowItem, including this client's own spawns, are
                    // skipped.
                    if (go.GetComponent<GlowItem>() != null) continue;
                    // A missing or unconvertible colour index falls back to 0.
                    int colIdx = 0; try { if (data.Length > 1 && data[1] != null) colIdx = Convert.ToInt32(data[1]); } catch { }
                    Dress(go, colIdx); LogInfo("glow item: dressed remote " + go.name);
                }
            }
            catch { }
        }

        public static void TickAll()
        {
            // Iterating backwards lets destroyed entries be removed without skipping the next one.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                GlowItem it = All[i];
                if (it == null) { All.RemoveAt(i); continue; }
                it.Tick();
            }
        }

        private void Tick()
        {
            // The throw waits until this client owns the view (or is offline) and a Rigidbody
            // exists, so it is retried each frame until ownership arrives.
            if (!_velDone && _vel.sqrMagnitude > 0.01f)
            {
                bool mine = true;
                try { if (PhotonNetwork.InRoom && pv != null && !pv.IsMine) mine = false; } catch { }
                if (mine && rb != null)
                {
                    // Spin magnitude is below 9 rad/s, since insideUnitSphere returns vectors
                    // shorter than 1.
                    try { rb.velocity = _vel; rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 9f; } catch { }
                    _velDone = true;
                }
            }
            if (_halo != null)
            {
                try
                {
                    Camera cam = GlowPlugin.Cam();
                    if (cam != null)
                    {
                        // Copying the camera rotation turns the halo quad to face the camera.
                        _halo.rotation = cam.transform.rotation;
                        _haloPulse += Time.deltaTime * 3.1f;
                        // Alpha swings between 0.49 and 0.61, one cycle about every 2 s (2π /
                        // 3.1).
                        float a = 0.55f + 0.06f * Mathf.Sin(_haloPulse);
                        if (_haloMat != null && _haloMat.HasProperty("_Color"))
                            _haloMat.SetColor("_Color", new Color(color.r, color.g, color.b, a));
                    }
                }
                catch { }
            }
            if (_light != null)
            {
                try
                {
                    Camera cam = GlowPlugin.Cam();
                    bool want = Glow.LightOn;
                    // 676 is 26 squared, so the light switches off beyond 26 m from the camera
                    // even when LightOn is true.
                    if (want && cam != null) { if ((transform.position - cam.transform.position).sqrMagnitude > 676f) want = false; }
                    if (_light.enabled != want) _light.enabled = want;
                }
                catch { }
            }
        }

        private static void Trim()
        {
            // Oldest sticks are removed first; entries already destroyed are dropped without a
            // destroy call.
            while (All.Count > MaxAlive)
            {
                GlowItem it = All[0]; All.RemoveAt(0);
                if (it == null) continue;
                // Only the owner may destroy over the network; anyone else is refused without an
                // exception, so other sticks are destroyed locally. If the network destroy throws,
                // a local Destroy is used as a fallback.
                try { if (PhotonNetwork.InRoom && it.pv != null && it.pv.IsMine) PhotonNetwork.Destroy(it.gameObject); else UnityEngine.Object.Destroy(it.gameObject); }
                catch { try { UnityEngine.Object.Destroy(it.gameObject); } catch { } }
            }
        }

        /// <summary>
        /// Both helpers forward to GlowPlugin so all messages go through one logger.
        /// </summary>
        private static void LogInfo(string s) { GlowPlugin.LogInfo(s); }
        private static void LogWarn(string s) { GlowPlugin.LogWarn(s); }
    }
}
