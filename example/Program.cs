// The start: does the host's part and no more. The game sets up a level, the plug-in loader adds
// GlowPlugin, and the engine runs frames; here the stand-ins in stubs/ do it.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using GlowSticks;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Level
{
    /// <summary>Clears the last level, then lays a floor, the director, the player and its camera, and loads the plug-in.</summary>
    public static GlowPlugin Build(string configDir)
    {
        foreach (Object o in Object.FindObjectsOfType(typeof(GameObject))) Object.DestroyImmediate(o);
        Paths.ConfigPath = configDir;
        Directory.CreateDirectory(configDir); // the loader keeps its config folder before any plug-in starts
        SemiFunc.LevelKind = SemiFunc.Kind.Level;
        var floor = new GameObject("Floor");
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        floor.AddComponent<BoxCollider>().size = new Vector3(80f, 1f, 80f);
        new GameObject("GameDirector").AddComponent<GameDirector>();
        var player = new GameObject("Player");
        player.AddComponent<PlayerAvatar>();
        var body = player.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.9f, 0f); body.radius = 0.4f; body.height = 1.8f;
        // eye height, looking ahead and 30 degrees down, so a thrown stick lands within reach
        var cam = new GameObject("Main Camera").AddComponent<Camera>();
        cam.transform.position = new Vector3(0f, 1.6f, 0f);
        cam.transform.rotation = Quaternion.LookRotation(new Vector3(0f, -0.577f, 1f));
        Cursor.lockState = CursorLockMode.Locked;
        return new GameObject("BepInEx_Manager").AddComponent<GlowPlugin>();
    }

    /// <summary>A key name presses that key for one frame; a number runs that many seconds.</summary>
    public static void Step(string arg)
    {
        if (float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)) { PlayerLoop.Run(seconds); return; }
        Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), arg, true));
        PlayerLoop.Frame();
    }

    public static string Report()
    {
        var lines = new[] { "stock " + Glow.Stock + "/" + Glow.MaxStock }.ToList();
        foreach (GlowStick s in GlowStick.All.Where(s => s != null))
        {
            Light l = s.GetComponentInChildren<Light>();
            lines.Add("stick #" + s.netId + " at " + s.transform.position.ToString("F2") + " colour #" + Hex(s.color)
                + " light " + (l != null && l.enabled ? "on" : "off") + (GlowStick.Held == s ? " held" : ""));
        }
        lines.AddRange(GUI.Drawn.Where(d => d.text != null).Select(d => "hud \"" + d.text + "\"").Distinct());
        return string.Join(Environment.NewLine, lines);
    }

    static string Hex(Color c) => string.Concat(new[] { c.r, c.g, c.b }.Select(v => Mathf.RoundToInt(v * 255f).ToString("X2")));
}

public static class Program
{
    public static void Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Level.Build(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
        foreach (string a in args.Length > 0 ? args : "X 6 X 1 E 1 Mouse0 1".Split(' '))
        {
            Console.WriteLine("> " + a);
            Level.Step(a);
        }
        Console.WriteLine(Level.Report());
    }
}
