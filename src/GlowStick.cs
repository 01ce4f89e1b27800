/*
 * Creates, moves and keeps in step across the network the glowing sticks that the player can
 * throw. Each stick is a GameObject with a cylinder body, a halo quad that faces the camera and a
 * point light. A stick owned here also gets a rigidbody and a solid capsule. Every stick is held
 * in the static All list, which Trim caps at MaxAlive by dropping the oldest; TickAll animates the
 * halos and hands the lights to LightBudget. Local sticks wait in Outbox while NetTick streams
 * their moves. Peer copies live in Remotes keyed by network id, have no rigidbody, and are posed
 * by RemoteMove and RemoteSettle. GrabTick holds a stick with a spring force, and grabbing a
 * remote copy first turns it into a local stick through Claim.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace GlowSticks
{
    internal class GlowStick : MonoBehaviour
    {
        /// <summary>
        /// Holds local and remote sticks in spawn order, so index 0 is the oldest and is the one
        /// Trim removes first. An entry compares equal to null once its GameObject is destroyed
        /// elsewhere, and TickAll prunes those entries.
        /// </summary>
        public static readonly List<GlowStick> All = new List<GlowStick>();
        /// <summary>
        /// Trim enforces this after every Spawn: with 120 sticks alive, the 121st spawn destroys
        /// the oldest one.
        /// </summary>
        public static int MaxAlive = 120;
        /// <summary>
        /// Scratch list reused by LightBudget so the distance sort does not allocate on each run;
        /// it is cleared before and after use.
        /// </summary>
        private static readonly List<GlowStick> _tmp = new List<GlowStick>();

        /// <summary>
        /// Null for remote copies. FixedUpdate, NetTick, Release and GrabTick treat a null rb as a
        /// stick that is not simulated here.
        /// </summary>
        public Rigidbody rb;
        /// <summary>
        /// Zero means no id: Spawn skips the Remotes registration for it, and RemoteSpawn and
        /// RemoteClaim refuse it.
        /// </summary>
        public int netId;
        public bool remote;
        public Color color;
        /// <summary>
        /// Release resets this as well, so NetTick's Net.TRACK_MAX limit counts from the last
        /// release as well as from the spawn.
        /// </summary>
        public float bornAt;

        private Transform _halo;
        private Material _haloMat, _bodyMat;
        private Light _light;
        private float _haloPulse;
        internal bool grabbed;
        /// <summary>
        /// Squared distance to the camera, written by LightBudget just before it sorts.
        /// </summary>
        internal float sortKey;

        /// <summary>
        /// On a remote copy this turns true when a Settle arrives. NetTick then pins the copy to
        /// _netPos instead of easing toward it, and RemoteMove no longer snaps it. On a local stick
        /// it is set when the stick leaves the Outbox.
        /// </summary>
        internal bool _settled;
        /// <summary>
        /// Latest pose received from the owner. NetTick moves the transform toward it.
        /// </summary>
        internal Vector3 _netPos;
        internal Quaternion _netRot;
        /// <summary>
        /// While false, NetTick leaves a remote copy where it is. RemoteSpawn and RemoteClaim set
        /// it at once, using the spawn position.
        /// </summary>
        internal bool _netHas;
        /// <summary>
        /// _netStill adds up the seconds of near-zero speed for the settle test. _lastSend limits
        /// Move messages to one per Net.SEND_GAP.
        /// </summary>
        private float _netStill, _lastSend;

        /// <summary>
        /// Counts consecutive fixed steps at almost zero speed. FixedUpdate nudges the stick after
        /// 45 of them, and grabbing resets the count.
        /// </summary>
        internal int stuckFrames;
        /// <summary>
        /// Seconds spent falling faster than 14 units per second. Above 1.6, FixedUpdate calls
        /// Rescue.
        /// </summary>
        private float lostT;
        /// <summary>
        /// Trim, ClearAll, RemoteClaim and TickAll clear this when they destroy the held stick, so
        /// GrabTick does not keep driving a destroyed object.
        /// </summary>
        private static GlowStick _held;
        public static GlowStick Held => _held;

        /// <summary>
        /// Local sticks whose motion is being streamed. NetTick walks the list backwards so that
        /// removing an entry does not skip the next one.
        /// </summary>
        public static readonly List<GlowStick> Outbox = new List<GlowStick>();
        public static readonly Dictionary<int, GlowStick> Remotes = new Dictionary<int, GlowStick>();
        /// <summary>
        /// Set only around the Spawn calls in RemoteSpawn and RemoteClaim, and reset in their
        /// finally blocks. While it is true, Spawn skips SafeSpawn, builds no rigidbody and takes
        /// netId from _remoteId.
        /// </summary>
        private static bool _remoteBuild;
        private static int _remoteId;

        /// <summary>
        /// Builds the body, halo and light first. It then adds either the physics parts or the
        /// remote setup, and registers the stick. camDist is used only by SafeSpawn. colIdx goes
        /// into SendSpawn so that peers pick the same colour through ColAt.
        /// </summary>
        public static GlowStick Spawn(Vector3 pos, Vector3 vel, Color col, float camDist,
            int colIdx = -1)
        {
            if (!_remoteBuild) pos = SafeSpawn(pos, camDist);

            GameObject go = new GameObject("GlowStick");
            go.layer = 0; // optim: body la layer Default ca sa dea lumina pe mediu
            GlowStick s = go.AddComponent<GlowStick>();
            s.color = col;
            s.bornAt = Time.time;

            // The tint is applied only if the body material's shader has a _Color property;
            // otherwise the body keeps the material's white.
            go.AddComponent<MeshFilter>().sharedMesh = GlowMesh.Cylinder(0.033f, 0.32f, 12);
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            s._bodyMat = GlowMesh.Mat("ValrilixStickBody", null, Color.white, 3100);
            if (s._bodyMat.HasProperty("_Color")) s._bodyMat.SetColor("_Color", col);
            mr.sharedMaterial = s._bodyMat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;

            float range = Glow.LightRange;
            GameObject haloGo = new GameObject("halo");
            haloGo.transform.SetParent(go.transform, false);
            haloGo.AddComponent<MeshFilter>().sharedMesh = GlowMesh.Quad();
            MeshRenderer hmr = haloGo.AddComponent<MeshRenderer>();
            // The halo uses the stick's rgb with alpha 0.55 at first. TickAll overwrites that
            // alpha every frame with the pulsing value.
            Color hc = new Color(col.r, col.g, col.b, 0.55f);
            s._haloMat = GlowMesh.Mat("ValrilixStickHalo", GlowMesh.Halo(), hc, 3200);
            hmr.sharedMaterial = s._haloMat;
            hmr.shadowCastingMode = ShadowCastingMode.Off;
            hmr.receiveShadows = false;
            s._halo = haloGo.transform;
            // Halo size follows the light range: range 10 gives 2, range 3 is raised to 1.2 and
            // range 40 is cut to 6.
            float hs = Mathf.Clamp(range * 0.2f, 1.2f, 6f);
            s._halo.localScale = Vector3.one * hs;

            // lumina reala — o instanta per stick (ok <120)
            try
            {
                // If building the light throws, the error is logged and _light stays null; TickAll
                // and LightBudget skip such sticks. LightOn only sets the first state, and
                // LightBudget decides later for each stick.
                GameObject lgo = new GameObject("light");
                lgo.transform.SetParent(go.transform, false);
                Light lg = lgo.AddComponent<Light>();
                lg.type = LightType.Point;
                lg.color = col;
                lg.range = range;
                lg.intensity = Glow.LightPower;
                lg.shadows = LightShadows.None;
                lg.renderMode = LightRenderMode.ForcePixel;
                s._light = lg;
                s._light.enabled = Glow.LightOn;
            }
            catch (Exception ex) { GlowPlugin.LogWarn("glow light fail: " + ex.Message); }

            if (!_remoteBuild)
            {
            Rigidbody rb = go.AddComponent<Rigidbody>();
            // Claim repeats these rigidbody and physic-material values. Change both places
            // together so that claimed sticks behave like spawned ones.
            rb.mass = 0.55f;
            rb.drag = 0.12f;
            rb.angularDrag = 0.55f;
            rb.useGravity = true;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // ContinuousSpeculative lowers the chance that a fast stick passes through thin
            // colliders. Throws can reach up to 16 units per second after the clamp below.
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            rb.maxAngularVelocity = 26f;
            try { rb.maxDepenetrationVelocity = 2f; } catch { }
            s.rb = rb;

            // The capsule is a little larger than the mesh (radius 0.052 against 0.033, height
            // 0.36 against 0.32). Direction 1 lines it up with the local Y axis.
            CapsuleCollider cc = go.AddComponent<CapsuleCollider>();
            cc.radius = 0.052f;
            cc.height = 0.36f;
            cc.direction = 1;
            try
            {
                PhysicMaterial pm = new PhysicMaterial("ValrilixStickMat");
                pm.dynamicFriction = 0.52f;
                pm.staticFriction = 0.58f;
                pm.bounciness = 0.26f;
                pm.frictionCombine = PhysicMaterialCombine.Average;
                // Maximum means the higher bounciness of the two touching materials is used, so
                // the stick bounces at least 0.26.
                pm.bounceCombine = PhysicMaterialCombine.Maximum;
                cc.material = pm;
            }
            catch { }

            // optim: sync rb si tf LA SPAWN, ca sa porneasca din aceeasi pozitie.
            Quaternion r0 = UnityEngine.Random.rotationUniform;
            rb.position = pos;
            rb.rotation = r0;
            go.transform.position = pos;
            go.transform.rotation = r0;
            try { Physics.SyncTransforms(); } catch { }
            float speed = vel.magnitude;
            // Caps the launch speed at 16: a velocity of length 20 is scaled by 0.8.
            if (speed > 16f) vel *= 16f / speed;
            rb.velocity = vel;
            // A random spin below 9 radians per second, so sticks do not all tumble the same way.
            rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 9f;
            try { GlowPlugin.LogInfo("glow spawn at=" + pos.ToString("F1") + " rb=" + rb.position.ToString("F1") + " tf=" + go.transform.position.ToString("F1") + " vel=" + vel.ToString("F1")); } catch { }
            }
            else
            {
                // net: stick remote fara rigidbody — collider trigger ca sa nu impinga
                // player-ul local. poza interpolata cand vin net-ticks.
                s.remote = true;
                // The id comes from the caller through _remoteId, since remote copies keep the
                // owner's id.
                s.netId = _remoteId;
                s._netPos = pos;
                s._settled = false;
                s._netHas = false;
                go.transform.position = pos;
                go.transform.rotation = UnityEngine.Random.rotationUniform;
                s._netRot = go.transform.rotation;
                try
                {
                    CapsuleCollider cc = go.AddComponent<CapsuleCollider>();
                    cc.radius = 0.052f;
                    cc.height = 0.36f;
                    cc.direction = 1;
                    cc.isTrigger = true;
                }
                catch (Exception ex) { GlowPlugin.LogWarn("glow remote cap: " + ex.Message); }
            }

            All.Add(s);
            // Trim runs after the Add, so the new stick counts toward MaxAlive and the oldest
            // entry goes.
            Trim();
            if (_remoteBuild)
            {
                // Route a remote spawn into the table immediately so a lost
                // Move tick before the trigger fires doesn't orphan the stick.
                if (s.netId != 0 && !Remotes.ContainsKey(s.netId))
                    Remotes[s.netId] = s;
            }
            else
            {
                // Local sticks get an id even offline, but they are queued and announced only
                // while Net.Ready.
                s.netId = Net.NewId();
                if (Net.Ready)
                {
                    s._lastSend = Time.time;
                    Outbox.Add(s);
                    Net.SendSpawn(s.netId, pos, vel, colIdx);
                }
            }
            return s;
        }

        /// <summary>
        /// Moves a requested spawn point so it does not start inside geometry. First it casts from
        /// the camera side toward the point, and if something solid is in the way it pulls the
        /// point back in front of it. Then it steps the point forward and upward until a small
        /// sphere fits.
        /// </summary>
        private static Vector3 SafeSpawn(Vector3 want, float camDist)
        {
            try
            {
                Camera cam = GlowPlugin.Cam();
                Vector3 fwd = cam != null ? cam.transform.forward : Vector3.forward;
                RaycastHit[] hits = Physics.RaycastAll(want - fwd * (camDist + 0.05f),
                    fwd, camDist + 0.05f, ~0, QueryTriggerInteraction.Ignore);
                float best = 999f;
                for (int i = 0; i < hits.Length; i++)
                {
                    // A distance near zero comes from a ray that starts inside a collider; it is
                    // skipped so it cannot count as the nearest obstacle.
                    if (hits[i].distance < 0.001f) continue;
                    if (IsPlayer(hits[i].collider)) continue;
                    if (hits[i].distance < best) best = hits[i].distance;
                }
                // Example: with camDist 1 the ray starts 1.05 behind the point. A hit at 0.5 moves
                // the point back by 1 − 0.5 + 0.12 = 0.62, leaving it 0.07 on the camera side of
                // the obstacle.
                if (best < camDist - 0.02f) want -= fwd * (camDist - best + 0.12f);
                // Each try moves the point 0.07 forward and 0.05 up. If all ten tests are blocked,
                // the point comes back shifted 0.7 forward and 0.5 up.
                for (int i = 0; i < 10; i++)
                {
                    if (!Blocked(want, 0.085f)) return want;
                    want += fwd * 0.07f + Vector3.up * 0.05f;
                }
            }
            catch { }
            return want;
        }

        /// <summary>
        /// Returns true at the first overlap that is not a CharacterController, not part of a
        /// player and not on a kinematic body; triggers are excluded by the query. The probe radius
        /// of 0.085 leaves room around the 0.052 capsule.
        /// </summary>
        private static bool Blocked(Vector3 p, float r)
        {
            try
            {
                Collider[] hits = Physics.OverlapSphere(p, r, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits.Length; i++)
                {
                    if (hits[i] == null || hits[i] is CharacterController || IsPlayer(hits[i])) continue;
                    Rigidbody rb = hits[i].attachedRigidbody;
                    if (rb != null && rb.isKinematic) continue;
                    return true;
                }
            }
            catch { }
            return false;
        }

        private static bool IsPlayer(Component c)
        {
            if (c == null) return false;
            // Any exception from the lookup counts as "not a player".
            try { return c.GetComponentInParent<PlayerAvatar>() != null; } catch { }
            return false;
        }

        /// <summary>
        /// Destroys from the front of All until the count is back at MaxAlive. Entries already null
        /// are just dropped.
        /// </summary>
        private static void Trim()
        {
            while (All.Count > MaxAlive)
            {
                GlowStick s = All[0];
                All.RemoveAt(0);
                if (s != null)
                {
                    if (_held == s) _held = null;
                    Destroy(s.gameObject);
                }
            }
        }

        /// <summary>
        /// Remote copies are also in All, so they are destroyed here as well, and then both network
        /// tables are emptied.
        /// </summary>
        public static void ClearAll()
        {
            for (int i = All.Count - 1; i >= 0; i--)
                if (All[i] != null) Destroy(All[i].gameObject);
            All.Clear();
            _held = null;
            Outbox.Clear();
            Remotes.Clear();
        }

        private static Color ColAt(int i)
        {
            try
            {
                Color[] cols = Glow.Colors;
                if (cols != null && cols.Length > 0)
                {
                    int n = cols.Length;
                    // The double modulo wraps negative indices too: with 4 colours, -1 gives 3 and
                    // 6 gives 2. With no colours, or on an exception, the colour is white.
                    int idx = ((i % n) + n) % n;
                    return cols[idx];
                }
            }
            catch { }
            return Color.white;
        }

        /// <summary>
        /// Sends updates for queued local sticks, then eases remote copies toward their last
        /// received poses. Call it once per frame with that frame's delta time.
        /// </summary>
        public static void NetTick(float dt)
        {
            if (!Net.Ready)
            {
                // Dropping the queue while offline means sticks queued before that are never
                // streamed or settled to peers.
                if (Outbox.Count > 0) Outbox.Clear();
                return;
            }
            for (int i = Outbox.Count - 1; i >= 0; i--)
            {
                GlowStick s = Outbox[i];
                if (s == null || s.rb == null) { Outbox.RemoveAt(i); continue; }
                // A speed under 0.02 counts as still, and any faster step restarts the count.
                if (s.rb.velocity.magnitude < 0.02f) s._netStill += dt;
                else s._netStill = 0f;
                // After 0.35 s of stillness, or 8 s after spawn or release, the stick sends one
                // final Settle and leaves the queue. Peers then pin it in place.
                if (s._netStill > 0.35f || (Time.time - s.bornAt) > Net.TRACK_MAX)
                {
                    Outbox.RemoveAt(i);
                    s._settled = true;
                    Net.SendSettle(s.netId, s.rb.position, s.rb.rotation);
                    continue;
                }
                // Between sends the stick stays queued, but nothing goes out until SEND_GAP has
                // passed since the last message.
                if (Time.time - s._lastSend < Net.SEND_GAP) continue;
                s._lastSend = Time.time;
                Net.SendMove(s.netId, s.rb.position, s.rb.rotation);
            }
            if (Remotes.Count == 0) return;
            // The blend factor scales with frame time: dt 0.02 moves 32% of the way per frame, and
            // any dt of 0.0625 or more snaps straight to the target.
            float t = Mathf.Clamp01(dt * 16f);
            foreach (KeyValuePair<int, GlowStick> kv in Remotes)
            {
                GlowStick rs = kv.Value;
                if (rs == null || !rs._netHas) continue;
                if (rs._settled)
                {
                    rs.transform.position = rs._netPos;
                    rs.transform.rotation = rs._netRot;
                }
                else
                {
                    rs.transform.position = Vector3.Lerp(rs.transform.position, rs._netPos, t);
                    rs.transform.rotation = Quaternion.Slerp(rs.transform.rotation, rs._netRot, t);
                }
            }
        }

        /// <summary>
        /// Turns a remote copy into a locally simulated stick: it leaves Remotes, gets a solid
        /// collider and a resting rigidbody, and takes a new id. SendClaim carries both the old and
        /// new ids so that peers can swap their copies.
        /// </summary>
        public static void Claim(GlowStick s)
        {
            if (s == null || !s.remote) return;
            int old = s.netId;
            // The entry is removed only if the old id still maps to this stick, so a newer copy
            // that reused the id is left alone.
            if (old != 0 && Remotes.TryGetValue(old, out GlowStick cur) && cur == s)
                Remotes.Remove(old);
            s.remote = false;
            s._settled = false;
            s._netHas = false;
            s._netStill = 0f;
            try
            {
                // reset-ul remote a facut collider-ul trigger ca sa nu impinga
                // player-ul propriu -> fizica nu gaseste nici un hit. restaurare.
                CapsuleCollider cc = s.GetComponent<CapsuleCollider>();
                if (cc != null)
                {
                    cc.isTrigger = false;
                    try
                    {
                        PhysicMaterial pm = new PhysicMaterial("ValrilixStickMatMp");
                        pm.dynamicFriction = 0.52f;
                        pm.staticFriction = 0.58f;
                        pm.bounciness = 0.26f;
                        pm.frictionCombine = PhysicMaterialCombine.Average;
                        pm.bounceCombine = PhysicMaterialCombine.Maximum;
                        cc.material = pm;
                    }
                    catch { }
                }

                // Remote copies have no rigidbody, so a new one is added here. It starts at the
                // current transform pose with zero motion, so the grab starts from rest.
                Rigidbody rb = s.gameObject.AddComponent<Rigidbody>();
                rb.mass = 0.55f;
                rb.drag = 0.12f;
                rb.angularDrag = 0.55f;
                rb.useGravity = true;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                rb.maxAngularVelocity = 26f;
                try { rb.maxDepenetrationVelocity = 2f; } catch { }
                Vector3 pos = s.transform.position;
                Quaternion rot = s.transform.rotation;
                rb.position = pos; rb.rotation = rot;
                try { Physics.SyncTransforms(); } catch { }
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                s.rb = rb;
            }
            catch (Exception e) { GlowPlugin.LogWarn("glow claim rb: " + e.Message); }
            s.netId = Net.NewId();
            s._lastSend = Time.time;
            // Queued even when offline; NetTick empties the queue in that case.
            if (!Outbox.Contains(s)) Outbox.Add(s);
            if (Net.Ready) Net.SendClaim(old, s.netId, s.transform.position, Vector3.zero, s.color);
            GlowPlugin.LogInfo("glow claim old=" + old + " new=" + s.netId);
        }

        /// <summary>
        /// Handles another player claiming a stick. The copy under oldId is destroyed, and so is a
        /// local stick with that id, since a peer may have claimed it. A remote copy is then built
        /// at pos under newId. The whole message is ignored if nothing matched oldId, or if a copy
        /// for newId already exists.
        /// </summary>
        public static void RemoteClaim(int oldId, int newId, Vector3 pos,
            Vector3 vel, Color col)
        {
            if (newId == 0) return;
            bool had = false;
            if (Remotes.TryGetValue(oldId, out GlowStick cur))
            {
                had = true;
                Remotes.Remove(oldId);
                if (cur != null)
                {
                    All.Remove(cur);
                    if (_held == cur) _held = null;
                    Destroy(cur.gameObject);
                }
            }
            // Matches non-remote sticks still carrying oldId, which covers a local stick that
            // another player has just claimed; it also leaves the Outbox so it is not streamed any
            // more.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                GlowStick s = All[i];
                if (s == null || s.remote || s.netId != oldId) continue;
                had = true;
                if (_held == s) _held = null;
                Outbox.Remove(s);
                All.RemoveAt(i);
                Destroy(s.gameObject);
            }
            // fara stick cunoscut pentru oldId ignoram tot claim-ul.
            if (!had) return;
            if (Remotes.TryGetValue(newId, out GlowStick exist) && exist != null) return;
            GlowStick copy = null;
            _remoteBuild = true;
            _remoteId = newId;
            try
            {
                // Built with camDist 0 and no SafeSpawn, since _remoteBuild is set. The colour is
                // passed through directly instead of by index.
                copy = Spawn(pos, Vector3.zero, col, 0f);
            }
            catch (Exception e) { GlowPlugin.LogWarn("glow claim sp: " + e.Message); }
            finally { _remoteBuild = false; _remoteId = 0; }
            if (copy == null) return;
            copy.netId = newId;
            copy.remote = true;
            copy._settled = false;
            copy._netPos = pos;
            copy._netHas = true;
            Remotes[newId] = copy;
        }

        public static void RemoteSpawn(int id, Vector3 pos, Vector3 vel, int colIdx)
        {
            if (id == 0) return;
            // A repeated spawn for the same id replaces the old copy instead of keeping two.
            if (Remotes.TryGetValue(id, out GlowStick prev))
            {
                Remotes.Remove(id);
                if (prev != null) Destroy(prev.gameObject);
            }
            GlowStick copy = null;
            _remoteBuild = true;
            _remoteId = id;
            try
            {
                // ColAt turns the sender's colour index into the same palette entry here.
                copy = Spawn(pos, Vector3.zero, ColAt(colIdx), 0f, colIdx);
            }
            catch (Exception e) { GlowPlugin.LogWarn("glow remote spawn: " + e.Message); }
            finally { _remoteBuild = false; _remoteId = 0; }
            if (copy == null) return;
            copy.netId = id;
            copy.remote = true;
            copy._settled = false;
            copy._netPos = pos;
            copy._netHas = true;
            Remotes[id] = copy;
        }

        public static void RemoteMove(int id, Vector3 pos, Quaternion rot)
        {
            if (!Remotes.TryGetValue(id, out GlowStick s) || s == null) return;
            s._netPos = pos;
            s._netRot = rot;
            s._netHas = true;
            // A copy that has fallen more than 3 units behind (squared distance above 9) jumps
            // straight there instead of easing across the map.
            if (!s._settled && (s.transform.position - pos).sqrMagnitude > 9f)
                s.transform.position = pos;
        }

        public static void RemoteSettle(int id, Vector3 pos, Quaternion rot)
        {
            if (!Remotes.TryGetValue(id, out GlowStick s) || s == null) return;
            s._netPos = pos;
            s._netRot = rot;
            s._netHas = true;
            s._settled = true;
            // The settled pose is applied at once, and NetTick then keeps the copy pinned to it.
            try { s.transform.position = pos; s.transform.rotation = rot; } catch { }
        }

        public static void RemoteKill(int id)
        {
            // Ids that are not known are ignored. The destroyed copy stays in All as a null entry
            // until TickAll prunes it.
            if (!Remotes.TryGetValue(id, out GlowStick s)) return;
            Remotes.Remove(id);
            if (s != null) Destroy(s.gameObject);
        }

        public static void ClearRemote()
        {
            if (Remotes.Count == 0) return;
            // The values are copied first so that the dictionary is not modified while it is being
            // iterated.
            List<GlowStick> list = new List<GlowStick>(Remotes.Values);
            Remotes.Clear();
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null) Destroy(list[i].gameObject);
        }

        /// <summary>
        /// Finds the stick under the screen centre by walking the ray hits from nearest to
        /// farthest. If no stick is hit directly, it falls back to a small aim-assist cone.
        /// </summary>
        public static GlowStick Aimed(float maxDist)
        {
            Camera cam = GlowPlugin.Cam();
            if (cam == null) return null;
            Ray ray = cam.ScreenPointToRay(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f));
            RaycastHit[] hits;
            // Collide is used because remote copies only have trigger capsules and would otherwise
            // be invisible to the ray.
            try { hits = Physics.RaycastAll(ray, maxDist, ~0, QueryTriggerInteraction.Collide); }
            catch { return null; }
            // stable ordering along the ray so we always keep the nearest stick
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            for (int i = 0; i < hits.Length; i++)
            {
                if (hits[i].collider == null) continue;
                if (IsPlayer(hits[i].collider)) continue;
                // Hits on the camera's own children are skipped so that they cannot block the aim.
                if (hits[i].collider.transform.IsChildOf(transformOfCam(cam))) continue;
                GlowStick s = hits[i].collider.GetComponentInParent<GlowStick>();
                if (s != null) return s;
                if (!hits[i].collider.isTrigger) break; // hit solid is closer — don't keep walking
            }
            return Assist(cam, maxDist);
        }

        /// <summary>
        /// Picks the stick with the lowest score within 11 degrees of view and maxDist that has a
        /// clear line. Example: 4° at 10 units scores 1.4 + 1.0 = 2.4 and beats 2° at 20 units,
        /// which scores 0.7 + 2.0 = 2.7.
        /// </summary>
        private static GlowStick Assist(Camera cam, float maxDist)
        {
            if (cam == null || All.Count == 0) return null;
            Vector3 origin = cam.transform.position;
            Vector3 fwd = cam.transform.forward;
            GlowStick best = null;
            float bestScore = 999f;
            for (int i = 0; i < All.Count; i++)
            {
                GlowStick s = All[i];
                if (s == null) continue;
                Vector3 d = s.transform.position - origin;
                float dist = d.magnitude;
                if (dist > maxDist || dist < 0.05f) continue;
                float ang = Vector3.Angle(fwd, d / dist);
                if (ang > 11f) continue;
                if (!Clear(origin, s.transform.position)) continue;
                float score = ang * 0.35f + dist * 0.1f;
                if (score < bestScore) { bestScore = score; best = s; }
            }
            return best;
        }

        /// <summary>
        /// The ray stops 0.05 short of the target. Players and other sticks do not block it, and an
        /// exception counts as a clear line.
        /// </summary>
        private static bool Clear(Vector3 a, Vector3 b)
        {
            try
            {
                Vector3 d = b - a;
                float dist = d.magnitude;
                if (dist < 0.001f) return true;
                RaycastHit[] hits = Physics.RaycastAll(a, d / dist, dist - 0.05f, ~0,
                    QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits.Length; i++)
                {
                    if (hits[i].collider == null) continue;
                    if (IsPlayer(hits[i].collider)) continue;
                    if (hits[i].collider.GetComponentInParent<GlowStick>() != null) continue;
                    return false;
                }
            }
            catch { }
            return true;
        }

        private static Transform transformOfCam(Camera c)
        {
            try { return c != null ? c.transform : null; } catch { }
            return null;
        }

        /// <summary>
        /// Puts back the spawn-time angular drag of 0.55 that GrabTick raised to 5. Always clears
        /// _held, even when the stick has no rigidbody.
        /// </summary>
        public static void Release()
        {
            if (_held != null && _held.rb != null)
            {
                _held.grabbed = false;
                _held.rb.angularDrag = 0.55f;
                // A let-go stick moves again, so it goes back in the Outbox with its timers
                // restarted, and peers see where it ends up.
                _held.bornAt = Time.time;
                _held._netStill = 0f;
                if (Net.Ready && !Outbox.Contains(_held)) Outbox.Add(_held);
            }
            _held = null;
        }

        /// <summary>
        /// The order of checks matters. Leaving the level, losing the camera, turning the feature
        /// off or unlocking the cursor drops any held stick. The grab key then picks a stick up or
        /// puts it down. While a stick is held, it is pulled to the hold point and can be thrown
        /// with the left mouse button.
        /// </summary>
        public static void GrabTick()
        {
            if (!GlowPlugin.InLevel()) { try { Release(); } catch { } return; }
            Camera cam = GlowPlugin.Cam();
            if (cam == null) { Release(); return; }
            if (!Glow.IsEnabled || Cursor.lockState != CursorLockMode.Locked)
            {
                Release();
                return;
            }
            // The same key both grabs and drops, so a key press while holding never reaches the
            // pull code.
            bool key = GlowPlugin.KeyDown(Glow.GrabKeyRaw);
            if (_held == null)
            {
                if (key)
                {
                    GlowStick s = Aimed(Glow.GrabRange);
                    // Claim must come first: a remote copy has no rigidbody until Claim adds one,
                    // so without it the grab would miss.
                    if (s != null && s.remote) Claim(s);
                    if (s != null && s.rb != null)
                    {
                        _held = s;
                        s.grabbed = true;
                        // The high angular drag keeps the held stick from spinning while the
                        // spring pulls it.
                        s.rb.angularDrag = 5f;
                        s.stuckFrames = 0;
                        GlowPlugin.LogInfo("glow grab dist=" + (s.rb.position - cam.transform.position).magnitude.ToString("0.00"));
                    }
                    else GlowPlugin.LogInfo("glow grab miss");
                }
                return;
            }
            if (_held == null || _held.rb == null) { _held = null; return; }
            if (key)
            {
                GlowPlugin.LogInfo("glow drop");
                Release();
                return;
            }
            // The hold point is GrabDist in front of the camera, and toT is the offset from the
            // stick to that point.
            Vector3 toT = cam.transform.position + cam.transform.forward * Glow.GrabDist - _held.rb.position;
            // If the stick falls more than 2.5 times GrabRange behind the hold point, for example
            // when it is stuck behind a wall, it is let go.
            if (toT.magnitude > Glow.GrabRange * 2.5f)
            {
                Release();
                return;
            }
            // PD servo toward the camera hold point.
            Vector3 force = toT * Glow.GrabSpring - _held.rb.velocity * Glow.GrabDamp;
            // Acceleration mode ignores mass. Example: with GrabSpring 40 and GrabDamp 8, an
            // offset of 0.5 and a closing speed of 2 give 20 − 16 = 4 toward the point.
            _held.rb.AddForce(force, ForceMode.Acceleration);
            // Spin decays by 0.86 per call: after five calls about 47% of it is left.
            _held.rb.angularVelocity *= 0.86f;
            if (Input.GetMouseButtonDown(0))
            {
                Vector3 dir = cam.transform.forward;
                // The throw replaces the current velocity and adds a small 1.2 upward lift. The
                // Outbox then takes over sending its moves, since Release queues the stick again.
                _held.rb.velocity = dir * Glow.GrabThrowSpeed + Vector3.up * 1.2f;
                _held.rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 12f;
                GlowPlugin.LogInfo("glow hurl speed=" + Glow.GrabThrowSpeed.ToString("0.0"));
                Release();
            }
        }

        /// <summary>
        /// Once per frame it prunes dead entries, turns each halo to face the camera and pulses its
        /// alpha and light intensity, then runs the light budget.
        /// </summary>
        public static void TickAll()
        {
            if (All.Count == 0) return;
            Camera cam = GlowPlugin.Cam();
            Quaternion camRot = cam != null ? cam.transform.rotation : Quaternion.identity;
            for (int i = All.Count - 1; i >= 0; i--)
            {
                GlowStick s = All[i];
                // Walking backwards keeps RemoveAt from skipping the next entry.
                if (s == null) { All.RemoveAt(i); if (_held == s) _held = null; continue; }
                // lost out of the level geometry -> despawn
                if (s.transform.position.y < -200f) { if (_held == s) _held = null; All.RemoveAt(i); Destroy(s.gameObject); continue; }
                if (s._halo != null && cam != null) s._halo.rotation = camRot;
                s._haloPulse += Time.deltaTime;
                // Swell runs between 0.72 and 1.0 with a period of about 2.7 seconds, so the halo
                // alpha moves between 0.36 and 0.5.
                float swell = 0.86f + 0.14f * Mathf.Sin(s._haloPulse * 2.3f);
                if (s._haloMat != null)
                {
                    Color c = s.color; c.a = 0.5f * swell;
                    if (s._haloMat.HasProperty("_Color")) s._haloMat.SetColor("_Color", c);
                }
                // Light UPDATE GATED TO BUDGET in LightBudget: unlimited lights cost
                // full cost each while enabled; here enabled reflects reality.
                if (s._light != null && s._light.enabled)
                    s._light.intensity = Glow.LightPower * swell;
            }
            LightBudget();
        }

        /// <summary>
        /// Time of the last light-budget pass, used to run it at most every 0.25 seconds.
        /// </summary>
        private static float _lbAt;

        /// <summary>
        /// optim: light budget — enables ONLY N nearest lights, rest off.
        /// Cost stays flat regardless 5-120, FPS survive.
        /// </summary>
        private static void LightBudget()
        {
            float now = Time.time;
            // Light on/off states can therefore be up to a quarter second old as sticks or the
            // camera move.
            if (now - _lbAt < 0.25f) return;
            _lbAt = now;
            int n = Glow.LightBudget;
            Camera cam = GlowPlugin.Cam();
            Vector3 camPos = cam != null ? cam.transform.position : Vector3.zero;
            _tmp.Clear();
            for (int i = 0; i < All.Count; i++)
            {
                GlowStick s = All[i];
                if (s == null) continue;
                s.sortKey = (s.transform.position - camPos).sqrMagnitude;
                _tmp.Add(s);
            }
            _tmp.Sort((a, b) => a.sortKey.CompareTo(b.sortKey));
            bool allowed = Glow.LightOn;
            for (int i = 0; i < _tmp.Count; i++)
            {
                GlowStick s = _tmp[i];
                if (s == null || s._light == null) continue;
                // Example: with a budget of 8 and 30 sticks, the 8 nearest are lit and 22 are off.
                // With LightOn false, or a budget of 0 or less, all are off.
                s._light.enabled = allowed && i < n;
            }
            _tmp.Clear();
        }

        /// <summary>
        /// Runs only for sticks with a rigidbody. It rescues a stick that has fallen out of the
        /// level, and nudges one that has been nearly motionless for too long.
        /// </summary>
        private void FixedUpdate()
        {
            if (rb == null) return;
            // While the stick is held, the lost timer is reset, so the servo force is never taken
            // for a fall.
            if (grabbed) { lostT = 0f; return; }

            Vector3 p = rb.position;

            // lost: stick fell below the level or kept falling fast too long
            bool falling = rb.velocity.y < -14f;
            if (falling) lostT += Time.fixedDeltaTime; else lostT = 0f;
            // When Rescue has moved the stick, the wedge check is skipped for this step.
            if (p.y < -30f || lostT > 1.6f) { lostT = 0f; if (Rescue()) return; }

            // wedge breaker: tiny speed several frames -> nudge
            if (rb.velocity.sqrMagnitude < 0.02f && p.y > -5f)
            {
                // After 46 slow steps in a row, the stick gets one push down of 1.6 and the count
                // starts again.
                stuckFrames++;
                if (stuckFrames > 45)
                {
                    stuckFrames = 0;
                    rb.AddForce(Vector3.down * 1.6f, ForceMode.Acceleration);
                }
            }
            else stuckFrames = 0;
        }

        /// <summary>
        /// Puts a lost stick back on the highest surface below the player, or below the camera if
        /// there is no player. If no surface is found, it places the stick 0.9 above that point.
        /// Returns false only after destroying the stick because neither reference exists.
        /// </summary>
        private bool Rescue()
        {
            Vector3 seed = Vector3.zero;
            bool haveSeed = false;
            try
            {
                PlayerAvatar pa = PlayerAvatar.instance;
                if (pa != null) { seed = pa.transform.position; haveSeed = true; }
            }
            catch { }
            if (!haveSeed)
            {
                Camera c = GlowPlugin.Cam();
                // The destroyed stick stays in All as a null entry until TickAll prunes it.
                if (c == null) { Destroy(gameObject); return false; }
                seed = c.transform.position;
            }
            RaycastHit[] hits;
            // The cast starts 2.5 above the reference point and reaches 40 down, so a floor
            // slightly above the player can still be found.
            try { hits = Physics.RaycastAll(seed + Vector3.up * 2.5f, Vector3.down, 40f, ~0, QueryTriggerInteraction.Ignore); }
            catch { hits = null; }
            if (hits != null && hits.Length > 0)
            {
                float best = -99999f;
                bool found = false;
                Vector3 bp = seed;
                for (int i = 0; i < hits.Length; i++)
                {
                    if (hits[i].collider == null) continue;
                    if (IsPlayer(hits[i].collider)) continue;
                    if (hits[i].collider.transform.IsChildOf(transform)) continue;
                    // The highest hit wins, so the stick lands on the top surface under the player
                    // rather than a lower floor.
                    if (hits[i].point.y > best) { best = hits[i].point.y; bp = hits[i].point; found = true; }
                }
                if (found)
                {
                    // Places the stick 0.12 above the floor with no motion.
                    rb.position = bp + Vector3.up * 0.12f;
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    GlowPlugin.LogInfo("glow rescue: back on floor");
                    return true;
                }
            }
            // With no usable hit, the stick is placed 0.9 above the reference point.
            rb.position = seed + Vector3.up * 0.9f;
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            GlowPlugin.LogInfo("glow rescue: near player");
            return true;
        }
    }
}
