/*
 * Replicates glow-stick drops between players in one Photon room through a single custom event
 * code; each payload starts with a marker value and an op code. About once per second, Tick checks
 * whether the client is in a room. On joining it subscribes OnEvent, and on leaving it
 * unsubscribes and clears remote sticks; while subscribed it drives GlowStick.NetTick every frame.
 * Send methods build flat object arrays and do nothing while unsubscribed, and OnEvent checks the
 * marker and array length before handing decoded values to GlowStick.
 */
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Globalization;

namespace GlowSticks
{
    /// <summary>
    /// Shares glow-stick drops with other players in the SAME room.
    /// One Photon event type carries every op below.
    /// </summary>
    internal static class Net
    {
        /// <summary>
        /// The op code travels in element 1 of every payload, and element 2 always holds the stick
        /// id.
        /// </summary>
        const byte EV = 154, K_SPAWN = 1, K_MOVE = 2, K_SETTLE = 3, K_KILL = 4, K_CLAIM = 5;
        const int MAGIC = 0x47533031; // 'GS01' - separates us from anybody else's 154
        /// <summary>
        /// Events go to other players only, so the sender never processes its own drops. Moves use
        /// unreliable delivery; spawn, settle, kill and claim use reliable delivery.
        /// </summary>
        static readonly RaiseEventOptions OTHERS = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
        static readonly SendOptions RELIABLE   = new SendOptions { Reliability = true };
        static readonly SendOptions UNRELIABLE = new SendOptions { Reliability = false };
        internal const float SEND_GAP = 0.09f;   // ~11 Hz
        internal const float TRACK_MAX = 8f;

        static bool _reg;
        static float _chkAt;
        static int _seq;               // this client's id counter (low 20 bits)
        static bool _sceneHooked;
        /// <summary>
        /// Sent counts RaiseEvent calls that did not throw; Recv counts only received spawns and
        /// claims.
        /// </summary>
        public static int Recv, Sent;

        public static bool Ready      { get { return _reg; } }
        public static bool InRoom     { get { try { return PhotonNetwork.InRoom; } catch { return false; } } }
        public static int  MyActor    { get { try { return PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0; } catch { return 0; } } }

        /* ============================== per frame ============================== */

        public static void Tick()
        {
            float t = Time.time;
            // Connect / disconnect detection is cheap but needn't run every frame.
            if (t - _chkAt >= 1f)
            {
                _chkAt = t;
                try { HookScene(); } catch { }
                try { Sync(); } catch (Exception e) { GlowPlugin.LogWarn("glow net sync: " + e.Message); }
            }
            // Runs every frame, but only once Sync has subscribed.
            if (_reg) try { GlowStick.NetTick(Time.deltaTime); } catch { }
        }

        static void Sync()
        {
            bool online = InRoom;
            if (online && !_reg)
            {
                LoadBalancingClient c = PhotonNetwork.NetworkingClient;
                // Without a networking client nothing is registered, and the check repeats a
                // second later.
                if (c == null) return;
                c.EventReceived += OnEvent;
                _reg = true;
                GlowPlugin.LogInfo("glow net: online actor=" + MyActor + " room=" + RoomName());
            }
            else if (!online && _reg)
            {
                try { PhotonNetwork.NetworkingClient.EventReceived -= OnEvent; } catch { }
                _reg = false;
                // Every remote stick is dropped when leaving the room.
                GlowStick.ClearRemote();
                GlowPlugin.LogInfo("glow net: offline");
            }
        }

        static string RoomName()
        {
            try { return PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : "?"; } catch { return "?"; }
        }

        static void HookScene()
        {
            // The scene callback is attached at most once. _sceneHooked is set before subscribing,
            // so a subscribe that fails is not retried.
            if (_sceneHooked) return;
            _sceneHooked = true;
            try { SceneManager.sceneLoaded += OnScene; } catch { }
        }

        // A scene change drops every remote stick.
        static void OnScene(Scene s, LoadSceneMode m) { try { GlowStick.ClearRemote(); } catch { } }

        // 11 bits actor + 20 bits seq; never 0.
        public static int NewId()
        {
            // The counter wraps from 1048575 back to 0. For example, actor 3 with counter 5 gives
            // (3 << 20) | 5 = 3145733. Keeping the actor to 11 bits keeps ids non-negative, and a
            // zero id is replaced by 1.
            _seq = (_seq + 1) & 0xFFFFF;
            int id = ((MyActor & 0x7FF) << 20) | _seq;
            return id == 0 ? 1 : id;
        }

        /* ============================== send ============================== */

        public static void SendSpawn(int id, Vector3 p, Vector3 v, int col)
        {
            if (!_reg) return;
            // Spawn layout is marker, op, id, position xyz, velocity xyz and a colour index as a
            // byte, ten elements in all; an index of 300 is sent as 255 and -4 as 0.
            Raise(new object[] { MAGIC, K_SPAWN, id, p.x, p.y, p.z, v.x, v.y, v.z, (byte)Mathf.Clamp(col, 0, 255) }, RELIABLE);
        }
        public static void SendMove(int id, Vector3 p, Quaternion r)
        {
            if (!_reg) return;
            // Move and settle share one layout: marker, op, id, position xyz and rotation xyzw.
            Raise(new object[] { MAGIC, K_MOVE, id, p.x, p.y, p.z, r.x, r.y, r.z, r.w }, UNRELIABLE);
        }
        public static void SendSettle(int id, Vector3 p, Quaternion r)
        {
            if (!_reg) return;
            Raise(new object[] { MAGIC, K_SETTLE, id, p.x, p.y, p.z, r.x, r.y, r.z, r.w }, RELIABLE);
        }
        public static void SendKill(int id)
        {
            if (!_reg) return;
            Raise(new object[] { MAGIC, K_KILL, id }, RELIABLE);
        }
        public static void SendClaim(int oldId, int newId, Vector3 p, Vector3 v, Color c)
        {
            if (!_reg) return;
            // Claim layout is marker, op, old id, new id, then position, velocity and colour rgb
            // as floats, thirteen elements.
            Raise(new object[] { MAGIC, K_CLAIM, oldId, newId, p.x, p.y, p.z, v.x, v.y, v.z, c.r, c.g, c.b }, RELIABLE);
        }
        static void Raise(object[] o, SendOptions so)
        {
            try { PhotonNetwork.RaiseEvent(EV, o, OTHERS, so); Sent++; }
            catch (Exception e) { GlowPlugin.LogWarn("glow net send: " + e.Message); }
        }

        /* ============================== recv ============================== */

        static void OnEvent(EventData e)
        {
            try
            {
                // Events with another code, no payload, or a payload that is not an object array
                // are ignored.
                if (e == null || e.Code != EV || e.CustomData == null) return;
                object[] o = e.CustomData as object[];
                if (o == null || o.Length < 3) return;
                // is this ours? (some other mod may legitimately use the same code)
                if (!(o[0] is int) || (int)o[0] != MAGIC) return;

                // Op and id go through Convert, so other numeric boxings are accepted; an
                // out-of-range value throws and is logged by the catch below.
                byte op = Convert.ToByte(o[1]);
                int id = Convert.ToInt32(o[2]);
                if (id == 0) return;                       // id 0 cannot be claimed/adopted

                // Each op needs its full element count, and shorter arrays are ignored without
                // logging; a kill needs only the three header elements.
                if (op == K_SPAWN && o.Length >= 10)
                {
                    GlowStick.RemoteSpawn(id, V(o, 3), V(o, 6), Convert.ToInt32(o[9]));
                    Recv++;
                }
                else if (op == K_MOVE && o.Length >= 10)
                {
                    GlowStick.RemoteMove(id, V(o, 3), Q(o, 6));
                }
                else if (op == K_SETTLE && o.Length >= 10)
                {
                    GlowStick.RemoteSettle(id, V(o, 3), Q(o, 6));
                }
                else if (op == K_KILL)
                {
                    GlowStick.RemoteKill(id);
                }
                else if (op == K_CLAIM && o.Length >= 13)
                {
                    int nid = Convert.ToInt32(o[3]);
                    if (nid == 0) return;                  // never claim INTO 0
                    // Colour is rebuilt from three floats; Unity's three-argument Color
                    // constructor sets alpha to 1.
                    GlowStick.RemoteClaim(id, nid, V(o, 4), V(o, 7), new Color(F(o, 10), F(o, 11), F(o, 12)));
                    Recv++;
                }
            }
            catch (Exception ex) { GlowPlugin.LogWarn("glow net recv: " + ex.Message); }
        }

        // serialisation quirks seen in the wild: floats may arrive as double,
        // ints as long. Culture-safety applies to the numeric conversions.
        static float F(object[] o, int i)
        {
            // An element that cannot be converted to a float reads as 0.
            try { return Convert.ToSingle(o[i], CultureInfo.InvariantCulture); } catch { return 0f; }
        }
        static Vector3 V(object[] o, int i)
        {
            return new Vector3(F(o, i), F(o, i + 1), F(o, i + 2));
        }
        static Quaternion Q(object[] o, int i)
        {
            return new Quaternion(F(o, i), F(o, i + 1), F(o, i + 2), F(o, i + 3));
        }
    }
}
