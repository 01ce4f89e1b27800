using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using GlowSticks;
using Photon.Pun;
using UnityEngine;
using Xunit;

// The plug-in keeps static state and the engine's time only runs forward: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Drives the plug-in the way the start does: example/'s level, frames, keys, settings.</summary>
static class Host
{
    public const int MAGIC = 0x47533031;
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "glowsticks-tests");
    public static string Cfg => Path.Combine(Dir, GlowPlugin.GUID + ".cfg");
    public static string DbgFile => Path.Combine(Dir, "glow_dbg.txt");
    public static StringWriter Log;

    /// <summary>A new level with the plug-in loaded from this config text (null: no file), past any cooldown left over.</summary>
    public static GlowPlugin Load(string cfg = null)
    {
        Directory.CreateDirectory(Dir);
        if (cfg == null) File.Delete(Cfg); else File.WriteAllText(Cfg, cfg);
        PhotonNetwork.LeaveRoom();
        Console.SetOut(Log = new StringWriter());
        GlowPlugin p = Level.Build(Dir);
        PlayerLoop.Run(Glow.CooldownLeft() + 1.1f);
        return p;
    }

    public static void Press(KeyCode k) => Level.Step(k.ToString());
    /// <summary>Throws a stick and waits a second: it lands about 2.4 m ahead, under the crosshair.</summary>
    public static GlowStick ThrowAndLand()
    {
        Press(KeyCode.X);
        Run(1f);
        return Sticks.Last();
    }
    public static void Run(float seconds) => Level.Step(seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>Edits a setting as a config menu does.</summary>
    public static void Set<T>(string id, T v) => Entry<T>(id).Value = v;
    public static ConfigEntry<T> Entry<T>(string id) =>
        Lang.Cfg.Bind(new ConfigDefinition(Lang.Sec(id, Lang.En), Lang.Key(id, Lang.En)), default(T), null);

    public static GlowStick[] Sticks => GlowStick.All.Where(s => s != null).ToArray();
    public static Camera Cam => Camera.main;
    public static string[] Labels => GUI.Drawn.Where(d => d.text != null).Select(d => d.text).Distinct().ToArray();
    public static bool Near(Vector3 a, Vector3 b, float tol = 0.01f) => (a - b).magnitude <= tol;
    public static bool Same(Color a, Color b) => System.Math.Abs(a.r - b.r) + System.Math.Abs(a.g - b.g) + System.Math.Abs(a.b - b.b) < 0.01f;

    /// <summary>Joins a room as this actor and waits for the plug-in's once-a-second check.</summary>
    public static void Join(int actor)
    {
        PhotonNetwork.JoinRoom("room", actor);
        Run(1.05f);
        PhotonNetwork.Sent.Clear();
    }

    public static void Send(params object[] payload) => PhotonNetwork.Deliver(7, 154, payload);
    public static void SendSpawn(int id, Vector3 p, int colour = 0) => Send(MAGIC, (byte)1, id, p.x, p.y, p.z, 0f, 0f, 0f, (byte)colour);
    public static object[][] Sent(byte op) =>
        PhotonNetwork.Sent.Select(e => (object[])e.Content).Where(o => (byte)o[1] == op).ToArray();
}
