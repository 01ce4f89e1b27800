using System.IO;
using System.Linq;
using GlowSticks;
using MenuLib;
using Photon.Pun;
using REPOConfig;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>One test a job of ../shared/JOBS.md, through GlowPlugin as the start runs it.</summary>
public class JobTests
{
    [Fact]
    public void J01_Load_binds_every_setting_under_this_language_and_restarts_the_debug_log()
    {
        Directory.CreateDirectory(Host.Dir);
        // The debug log is seeded with a marker line, so the assertion below can show that Load
        // starts the file afresh instead of appending to it.
        File.WriteAllText(Host.DbgFile, "last session\n");
        Host.Load();
        // Any byte-order mark is trimmed so the StartsWith check sees the first section header.
        string cfg = File.ReadAllText(Host.Cfg).TrimStart('\uFEFF');
        Assert.StartsWith("[0.Language]", cfg);
        Assert.Contains("\nLanguage = 中文\n", cfg);
        // Every setting id must be written with the section and key names that Lang gives for it
        // with false. Together with the Language line above, this shows they are bound under the
        // Chinese names.
        foreach (string id in Lang.Ids)
        {
            Assert.Contains("[" + Lang.Sec(id, false) + "]", cfg);
            Assert.Contains("\n" + Lang.Key(id, false) + " = ", cfg);
        }
        Assert.Contains("GlowStick v1.1.1 loaded", Host.Log.ToString());
        string dbg = File.ReadAllText(Host.DbgFile);
        Assert.DoesNotContain("last session", dbg);
        Assert.Contains("[boot] awake v1.1.1", dbg);
    }

    [Fact]
    public void J02_Values_under_the_other_language_and_the_old_names_are_carried_over()
    {
        // The first entry is under an English section name, and the second uses the old key
        // "range" under a Chinese section. The third holds a value that is not a number, and Load
        // must still finish with the first two applied.
        Host.Load("[2. Throw]\nMax sticks = 7\n\n[5.拾取]\nrange = 6\n\n[2.扔出]\n扔出速度 = fast\n");
        Assert.Equal(7, Glow.MaxStock);
        // Stock follows the carried-over maximum, so it is 7 here, not the 10 seen in the other
        // tests.
        Assert.Equal(7, Glow.Stock);
        Assert.Equal(6f, Glow.GrabRange);
        Assert.Contains("lang migrate sp", Host.Log.ToString());
    }

    [Fact]
    public void J03_X_throws_a_lit_moving_stick_in_the_next_colour_and_starts_the_cooldown()
    {
        Host.Load();
        // NextColor is read before the press because the throw itself moves on to the following
        // colour.
        Color next = Glow.NextColor;
        Host.Press(KeyCode.X);
        GlowStick s = Assert.Single(Host.Sticks);
        Assert.Equal(next, s.color);
        Assert.True(s.transform.position.z > 0.5f, "in front of the player");
        Assert.True(s.rb.velocity.magnitude > 3f);
        Assert.True(s.GetComponentInChildren<Light>().enabled);
        MeshRenderer halo = s.GetComponentsInChildren<MeshRenderer>().Single(r => r.gameObject.name == "halo");
        Assert.NotNull(halo.sharedMaterial.mainTexture);
        // One throw takes the stock from 10 to 9, and the cooldown reads just under 5 s right
        // after it.
        Assert.Equal(9, Glow.Stock);
        Assert.InRange(Glow.CooldownLeft(), 4.9f, 5f);

        // A second press inside that cooldown throws nothing and leaves the stock at 9.
        Host.Press(KeyCode.X);
        Assert.Single(Host.Sticks);
        Assert.Equal(9, Glow.Stock);
    }

    [Fact]
    public void J04_Below_max_one_stick_comes_back_per_refill_interval()
    {
        Host.Load();
        // Trace with "rg" at 2: after the throw the stock is 9. At 1 s RegenFrac is about halfway
        // (0.4 to 0.6). By 2.05 s one stick has come back, and at full stock the fraction reads
        // exactly 1.
        Host.Set("rg", 2f);
        Host.Press(KeyCode.X);
        Assert.Equal(9, Glow.Stock);
        Host.Run(1f);
        Assert.InRange(Glow.RegenFrac(), 0.4f, 0.6f);
        Host.Run(1.05f);
        Assert.Equal(10, Glow.Stock);
        Assert.Equal(1f, Glow.RegenFrac());
    }

    [Fact]
    public void J05_A_palette_edit_applies_at_once_and_through_the_poll()
    {
        Host.Load();
        // The three-digit "#00F" expands to opaque blue, and "c3" lands in Colors[2], so the slot
        // names count from 1 and the array from 0.
        Host.Set("c3", "#00F");
        Assert.Equal(new Color(0f, 0f, 1f, 1f), Glow.Colors[2]);

        // a value that changed without SettingChanged reaching the plug-in
        typeof(BepInEx.Configuration.ConfigEntry<string>).GetField("_value", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .SetValue(Host.Entry<string>("c4"), "#FF0000");
        Host.Run(1.05f);
        Assert.Equal(new Color(1f, 0f, 0f, 1f), Glow.Colors[3]);

        // With "cfix" at 4, the throw takes Colors[3], the red that came in through the poll.
        Host.Set("cfix", 4);
        Host.Press(KeyCode.X);
        Assert.Equal(new Color(1f, 0f, 0f, 1f), Host.Sticks.Single().color);
    }

    [Fact]
    public void J06_The_HUD_shows_cells_strips_count_and_the_pick_up_hint()
    {
        Host.Load();
        Host.ThrowAndLand();
        // Untextured draws 30 high are the stock cells: 10 in all, and 9 of them are tinted with
        // the next colour, matching the 9 sticks left after one throw.
        GUIDraw[] cells = GUI.Drawn.Where(d => d.text == null && d.rect.height == 30f).ToArray();
        Assert.Equal(10, cells.Length);
        Assert.Equal(9, cells.Count(d => Host.Same(d.color, Glow.NextColor)));
        // Two further fixed colours must also be drawn somewhere in the frame.
        Assert.Contains(GUI.Drawn, d => Host.Same(d.color, new Color(1f, 0.85f, 0.35f)));
        Assert.Contains(GUI.Drawn, d => Host.Same(d.color, new Color(0.55f, 0.95f, 1f)));
        Assert.Contains("9/10", Host.Labels);
        // The Chinese pick-up hint shows because the landed stick is within reach.
        Assert.Contains("按 E 拿起", Host.Labels);

        // With "hud" off, the very next frame draws nothing at all.
        Host.Set("hud", false);
        Host.Run(0.05f);
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void J07_E_picks_up_holds_and_drops_and_the_left_button_hurls()
    {
        Host.Load();
        GlowStick s = Host.ThrowAndLand();
        Host.Press(KeyCode.E);
        Assert.Same(s, GlowStick.Held);
        Host.Run(1f);
        // While held, the stick is pulled toward a point GrabDist ahead of the camera, and after 1
        // s it must be within 0.3 of that point.
        Vector3 hold = Host.Cam.transform.position + Host.Cam.transform.forward * Glow.GrabDist;
        Assert.True(Host.Near(s.rb.position, hold, 0.3f), "held at the hold distance");
        Host.Press(KeyCode.E);
        Assert.Null(GlowStick.Held);

        Host.Press(KeyCode.E);
        Assert.Same(s, GlowStick.Held);
        // The left button ends the hold and sets the velocity to the camera's forward times
        // GrabThrowSpeed plus 1.2 upward, matched within 0.01.
        Host.Press(KeyCode.Mouse0);
        Assert.Null(GlowStick.Held);
        Vector3 hurl = Host.Cam.transform.forward * Glow.GrabThrowSpeed + Vector3.up * 1.2f;
        Assert.True(Host.Near(s.rb.velocity, hurl, 0.01f));
    }

    [Fact]
    public void J08_Halos_face_the_camera_and_pulse_and_only_the_nearest_lights_stay_on()
    {
        Host.Load();
        // A cooldown of 0 allows two throws in a row, and "sp" is changed between them so that the
        // second stick ends up nearer than the first.
        Host.Set("cd", 0f);
        Host.Set("lb", 1);
        Host.Press(KeyCode.X);
        Host.Set("sp", 1f);
        Host.ThrowAndLand();
        // Sticks are listed in throw order, so index 0 is the first, farther stick. With "lb" at
        // 1, only the nearer one keeps its light on.
        GlowStick far = Host.Sticks[0], near = Host.Sticks[1];
        Assert.True(near.transform.position.z < far.transform.position.z);
        Assert.True(near.GetComponentInChildren<Light>().enabled);
        Assert.False(far.GetComponentInChildren<Light>().enabled);

        MeshRenderer halo = near.GetComponentsInChildren<MeshRenderer>().Single(r => r.gameObject.name == "halo");
        Assert.True(Host.Near(Host.Cam.transform.forward, halo.transform.forward));
        // The halo's alpha is sampled and then read again 0.2 s later; a changed value shows the
        // pulse is running.
        float a = halo.sharedMaterial.color.a;
        Host.Run(0.2f);
        Assert.NotEqual(a, halo.sharedMaterial.color.a);

        // With "lt" off, every stick's light is off within 0.3 s.
        Host.Set("lt", false);
        Host.Run(0.3f);
        Assert.All(Host.Sticks, s => Assert.False(s.GetComponentInChildren<Light>().enabled));
    }

    [Fact]
    public void J09_A_throw_in_a_room_sends_spawn_moves_and_one_settle()
    {
        Host.Load();
        Host.Join(3);
        Assert.Contains("glow net: online actor=3 room=room", Host.Log.ToString());
        Host.Press(KeyCode.X);
        GlowStick s = Host.Sticks.Single();
        // The throw sends exactly one event: reliable, with code 154, and its content[2] is the
        // new stick's netId.
        SentEvent spawn = PhotonNetwork.Sent.Single();
        Assert.True(spawn.Reliable);
        Assert.Equal((byte)154, spawn.Code);
        Assert.Equal(s.netId, ((object[])spawn.Content)[2]);
        // Over 2 s the flying stick sends 4 to 12 move events, all of kind 2 (content[1] == 2) and
        // all unreliable. It ends with a single reliable event of kind 3, which is the last one
        // sent.
        Host.Run(2f);
        int moves = Host.Sent(2).Length;
        Assert.InRange(moves, 4, 12);
        Assert.All(PhotonNetwork.Sent.Where(e => (byte)((object[])e.Content)[1] == 2), e => Assert.False(e.Reliable));
        SentEvent settle = PhotonNetwork.Sent.Last();
        Assert.Single(Host.Sent(3));
        Assert.True(settle.Reliable && (byte)((object[])settle.Content)[1] == 3);

        // a settled stick past its 8 s, picked up and hurled, is sent moving again
        Host.Run(7f);
        // The sent list is cleared so the counts below cover only the pick-up and the hurl.
        PhotonNetwork.Sent.Clear();
        Host.Press(KeyCode.E);
        Host.Press(KeyCode.Mouse0);
        Host.Run(1f);
        Assert.NotEmpty(Host.Sent(2));
        Assert.Single(Host.Sent(3));

        // A spawn from another id adds a second stick. After leaving the room and 1.05 s passing,
        // that copy is gone and a later spawn is not taken.
        Host.SendSpawn(99, new Vector3(2f, 0.2f, 2f));
        Assert.Equal(2, Host.Sticks.Length);
        PhotonNetwork.LeaveRoom();
        Host.Run(1.05f);
        Assert.Single(Host.Sticks);
        Host.SendSpawn(98, new Vector3(2f, 0.2f, 2f));
        Assert.Single(Host.Sticks);
    }

    [Fact]
    public void J10_Events_from_another_player_create_move_pin_remove_and_replace_copies()
    {
        Host.Load();
        Host.Join(2);
        // This spawns id 500 with colour index 3 at an exact position, which the copy takes
        // unchanged.
        Host.SendSpawn(500, new Vector3(1f, 0.5f, 3f), 3);
        GlowStick c = GlowStick.Remotes[500];
        Assert.True(c.remote);
        Assert.Equal(Glow.Colors[3], c.color);
        Assert.Equal(new Vector3(1f, 0.5f, 3f), c.transform.position);
        Vector3 fwd = c.transform.forward;
        Host.Run(0.2f);
        Assert.True(Host.Near(c.transform.forward, fwd), "keeps its spawn pose until a move");

        // A kind-2 move carries a position and the quaternion (0,0,0,1). The copy is only near the
        // target after 0.3 s, while the kind-3 event below places it exactly with no frame run.
        Host.Send(Host.MAGIC, (byte)2, 500, 1.5f, 0.5f, 3f, 0f, 0f, 0f, 1f);
        Host.Run(0.3f);
        Assert.True(Host.Near(c.transform.position, new Vector3(1.5f, 0.5f, 3f)));
        Host.Send(Host.MAGIC, (byte)3, 500, 2f, 0.1f, 3f, 0f, 0f, 0f, 1f);
        Assert.Equal(new Vector3(2f, 0.1f, 3f), c.transform.position);

        // Kind 5 carries old id 500, new id 501, a pose and three floats. The new copy's colour
        // comes out as (0,1,0) from those last three.
        Host.Send(Host.MAGIC, (byte)5, 500, 501, 2f, 0.1f, 3f, 0f, 0f, 0f, 0f, 1f, 0f);
        Host.Run(0.05f);
        // This compares with == rather than Assert.Null because UnityEngine.Object's overloaded
        // equality makes a destroyed object equal null.
        Assert.True(c == null);
        GlowStick d = GlowStick.Remotes[501];
        Assert.True(Host.Same(d.color, new Color(0f, 1f, 0f)));

        // Kind 4 with only an id removes that copy.
        Host.Send(Host.MAGIC, (byte)4, 501);
        Host.Run(0.05f);
        Assert.True(d == null);

        // Loading another scene clears every stick, remote copies included.
        Host.SendSpawn(502, new Vector3(1f, 0.5f, 3f));
        SceneManager.LoadScene("Level - 2");
        Host.Run(0.05f);
        Assert.Empty(Host.Sticks);
    }

    [Fact]
    public void J11_E_on_another_players_stick_takes_it_over()
    {
        Host.Load();
        Host.Join(4);
        // The spawn sits 2.4 ahead at floor height, close enough for E to reach after a short run.
        Host.SendSpawn(700, new Vector3(0f, 0.2f, 2.4f));
        Host.Run(0.2f);
        GlowStick s = GlowStick.Remotes[700];
        // Taking the stick over turns it local: it gets a Rigidbody, leaves Remotes and gets a new
        // id whose bits above 20 hold actor 4. One kind-5 claim is sent with the old id 700 at [2]
        // and the new id at [3].
        Host.Press(KeyCode.E);
        Assert.Same(s, GlowStick.Held);
        Assert.False(s.remote);
        Assert.NotNull(s.rb);
        Assert.False(GlowStick.Remotes.ContainsKey(700));
        Assert.Equal(4, s.netId >> 20);
        object[] claim = Host.Sent(5).Single();
        Assert.Equal(700, claim[2]);
        Assert.Equal(s.netId, claim[3]);
    }

    [Fact]
    public void J12_Switching_the_language_relabels_saves_and_rebuilds_the_open_menu()
    {
        Host.Load("[2. Throw]\nMax sticks = 6\n");
        Host.ThrowAndLand();
        // The menu is flagged open so that the language switch has to close and rebuild it. The
        // flag is static, which is why the finally block resets it for the other tests.
        ConfigMenu.hasPopupMenuOpened = true;
        int built = ConfigMenu.Built, closed = MenuAPI.Closed;
        try
        {
            // Setting the value to English rewrites the file at once: English section, key and
            // description text, the value 6 kept, and no Chinese key left.
            Lang.E.Value = "English";
            string cfg = File.ReadAllText(Host.Cfg);
            Assert.Contains("[1. Master]", cfg);
            Assert.Contains("\nMax sticks = 6\n", cfg);
            Assert.Contains("## How many sticks you can carry at once.", cfg);
            Assert.DoesNotContain("最大根数", cfg);
            Assert.Equal("How many sticks you can carry at once.", Host.Entry<int>("mx").Description.Description);
            // The HUD and the menu catch up on later frames: the hint is relabelled, and the menu
            // is closed once and built once.
            Host.Run(0.2f);
            Assert.Contains("Press E to pick up", Host.Labels);
            Assert.Equal(built + 1, ConfigMenu.Built);
            Assert.Equal(closed + 1, MenuAPI.Closed);

            // Switching back to Chinese keeps the value 6 under the Chinese key.
            Lang.E.Value = "中文";
            cfg = File.ReadAllText(Host.Cfg);
            Assert.Contains("\n最大根数 = 6\n", cfg);
            Assert.DoesNotContain("Max sticks", cfg);
        }
        finally { ConfigMenu.hasPopupMenuOpened = false; }
    }

    [Fact]
    public void J13_A_networked_item_shell_marked_yangs_is_dressed_once_as_a_glow_stick()
    {
        Host.Load();
        GameObject shell = Shell(2);
        // Within 0.7 s the shell is dressed: it gets a GlowItem, an emission colour of opaque
        // Colors[2] times 1.6, its grenade and equippable parts switched off, and a lit light.
        Host.Run(0.7f);
        Assert.NotNull(shell.GetComponent<GlowItem>());
        Material m = shell.GetComponent<MeshRenderer>().sharedMaterial;
        Color c = Glow.Colors[2];
        Assert.Equal(new Color(c.r, c.g, c.b, 1f) * 1.6f, m.GetColor("_EmissionColor"));
        Assert.False(shell.GetComponent<ItemGrenade>().enabled);
        Assert.False(shell.GetComponent<ItemGrenade>().isActive);
        Assert.False(shell.GetComponent<ItemEquippable>().enabled);
        Assert.True(shell.GetComponentInChildren<Light>().enabled);
        Host.Run(1.3f);
        MeshRenderer halo = shell.GetComponentsInChildren<MeshRenderer>().Single(r => r.gameObject.name == "halo");
        Assert.True(Host.Near(Host.Cam.transform.forward, halo.transform.forward));

        // Twenty-six more shells make 27 in all. The first one is destroyed, so exactly 26 dressed
        // items remain.
        for (int i = 0; i < 26; i++) Shell(i);
        Host.Run(0.7f);
        Assert.True(shell == null, "the oldest goes past 26");
        Assert.Equal(26, GlowItem.All.Count(it => it != null));
    }

    /// <summary>
    /// Builds a networked item shell named "ItemGrenadeStun". Its PhotonView data starts with the
    /// marker "yangs" and a colour index, and it holds the grenade and equippable parts that the
    /// dressing must switch off.
    /// </summary>
    static GameObject Shell(int colour)
    {
        var go = new GameObject("ItemGrenadeStun");
        go.AddComponent<PhotonView>().InstantiationData = new object[] { "yangs", colour };
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        go.AddComponent<Rigidbody>();
        go.AddComponent<ItemGrenade>().isActive = true;
        go.AddComponent<ItemEquippable>();
        return go;
    }

    [Fact]
    public void J14_The_debug_log_gets_boot_lines_each_X_press_and_a_status_line_a_second()
    {
        Host.Load();
        // One press and 3 s of running should log the key line once, with stock=10 recorded before
        // the throw. They should also log one status line roughly every second, which is 3 to 5
        // lines.
        Host.Press(KeyCode.X);
        Host.Run(3f);
        string[] lines = File.ReadAllLines(Host.DbgFile);
        Assert.Contains(lines, l => l.EndsWith("[boot] awake v1.1.1"));
        Assert.Contains(lines, l => l.EndsWith("[boot] lang ok"));
        Assert.Contains(lines, l => l.EndsWith("[boot] glow ok"));
        Assert.Single(lines, l => l.Contains("[key] X pressed lvl=True stock=10"));
        Assert.InRange(lines.Count(l => l.Contains("[st] lvl=True")), 3, 5);
    }
}
