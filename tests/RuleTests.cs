/*
 * Checks the edge cases behind the job tests: palette parsing, colour cycling, carry-over
 * priority, throw preconditions, level detection, camera choice, ending a hold, recovering lost
 * sticks, the stick cap, network id layout and malformed or conflicting events. It uses the same
 * Host harness and shared static state.
 */
using System.Linq;
using GlowSticks;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    static readonly Color Red = new Color(1f, 0f, 0f, 1f);

    [Fact]
    public void Palette_text_reads_six_and_three_digits_and_falls_back_per_slot()
    {
        Host.Load();
        // "#102030" gives 16/255, 32/255 and 48/255. " f0a " is trimmed, and each of its digits is
        // doubled: f→ff, 0→00, a→aa (170).
        Host.Set("c1", "#102030");
        Host.Set("c2", " f0a ");
        // Five digits and non-hex digits are not read, so slots 3 and 4 keep their default
        // colours, while the names keep the text as given.
        Host.Set("c3", "#12345");
        Host.Set("c4", "#GG0000");
        Host.Set("c5", "");
        Assert.Equal(new Color(16 / 255f, 32 / 255f, 48 / 255f, 1f), Glow.Colors[0]);
        Assert.Equal(new Color(1f, 0f, 170 / 255f, 1f), Glow.Colors[1]);
        Assert.Equal(new Color(0.25f, 1f, 0.28f), Glow.Colors[2]);
        Assert.Equal(new Color(0.20f, 0.55f, 1f), Glow.Colors[3]);
        Assert.Equal(Color.white, Glow.Colors[4]);
        // The names are trimmed and upper-cased, as "F0A" shows, and the empty slot 5 is named
        // "#FFFFFF".
        Assert.Equal(new[] { "#102030", "F0A", "#12345", "#GG0000", "#FFFFFF" }, Glow.ColorNames.Take(5));
    }

    [Fact]
    public void Colour_mode_0_cycles_through_all_eight_and_wraps_and_the_HUD_previews_the_next()
    {
        Host.Load();
        Host.Set("cd", 0f);
        // Nine throws with no cooldown: each stick takes the colour previewed just before it, the
        // first eight are all different, and the ninth repeats the first.
        for (int i = 0; i < 9; i++)
        {
            Color next = Glow.NextColor;
            Host.Press(KeyCode.X);
            Assert.Equal(next, Host.Sticks.Last().color);
        }
        Color[] thrown = Host.Sticks.Select(s => s.color).ToArray();
        Assert.Equal(8, thrown.Take(8).Distinct().Count());
        Assert.Equal(thrown[0], thrown[8]);
    }

    [Fact]
    public void Carry_over_takes_this_language_first_then_the_other_then_the_old_name()
    {
        // For the maximum, the Chinese key 最大根数 = 5 beats both the English 6 and the old name max
        // = 7. For the range, the English key (8) beats the old Chinese "range" (9). So the order
        // is this language, then the other, then the old name.
        Host.Load("[2.扔出]\n最大根数 = 5\nmax = 7\n\n[2. Throw]\nMax sticks = 6\n\n[5. Pickup]\nPickup range = 8\n\n[5.拾取]\nrange = 9\n");
        Assert.Equal(5, Glow.MaxStock);
        Assert.Equal(8f, Glow.GrabRange);
    }

    [Fact]
    public void Throwing_needs_stock_a_locked_cursor_and_the_master_switch()
    {
        Host.Load();
        Host.Set("cd", 0f);
        // An unlocked cursor blocks the first press, and "enable" off blocks the second.
        Cursor.lockState = CursorLockMode.None;
        Host.Press(KeyCode.X);
        Cursor.lockState = CursorLockMode.Locked;
        Host.Set("enable", false);
        Host.Press(KeyCode.X);
        Assert.Empty(Host.Sticks);
        Host.Set("enable", true);
        // Eleven presses with no cooldown give 10 sticks and a stock of 0; the eleventh has
        // nothing to throw.
        for (int i = 0; i < 11; i++) Host.Press(KeyCode.X);
        Assert.Equal(10, Host.Sticks.Length);
        Assert.Equal(0, Glow.Stock);
    }

    [Fact]
    public void In_a_level_means_a_director_and_not_the_main_or_lobby_menu()
    {
        Host.Load();
        Host.Set("cd", 0f);
        var cases = new[] { (SemiFunc.Kind.MainMenu, false), (SemiFunc.Kind.LobbyMenu, false), (SemiFunc.Kind.Shop, true), (SemiFunc.Kind.Level, true) };
        foreach (var (kind, inLevel) in cases)
        {
            SemiFunc.LevelKind = kind;
            // Each case runs 1.05 s before pressing so the new level kind is taken in. Shop and
            // Level count as in a level, while both menus do not.
            Host.Run(1.05f);
            int n = Host.Sticks.Length;
            Host.Press(KeyCode.X);
            Assert.Equal(inLevel, GlowPlugin.InLevel());
            Assert.Equal(inLevel ? n + 1 : n, Host.Sticks.Length);
        }
        // Without a GameDirector no throw happens even in a level kind, leaving the 2 sticks from
        // Shop and Level.
        Object.DestroyImmediate(GameDirector.instance.gameObject);
        Host.Press(KeyCode.X);
        Assert.False(GlowPlugin.InLevel());
        Assert.Equal(2, Host.Sticks.Length);
    }

    [Fact]
    public void The_camera_is_the_nearest_within_8_m_of_the_player_else_the_closest()
    {
        Host.Load();
        Camera main = Host.Cam;
        // The main camera is moved 20 m back and a second camera placed 1 m ahead. The nearer one
        // is chosen, and once disabled the main camera is used again.
        main.transform.position = new Vector3(0f, 1.6f, -20f);
        Camera near = new GameObject("near").AddComponent<Camera>();
        near.transform.position = new Vector3(0f, 1.6f, 1f);
        Host.Run(1.05f);
        Assert.Same(near, GlowPlugin.Cam());
        near.enabled = false;
        Host.Run(1.05f);
        Assert.Same(main, GlowPlugin.Cam());
    }

    [Fact]
    public void The_hold_ends_when_the_cursor_is_freed_the_stick_strays_or_the_level_ends()
    {
        Host.Load();
        GlowStick s = Host.ThrowAndLand();
        Host.Press(KeyCode.E);
        // Freeing the cursor ends the hold on the next frame.
        Cursor.lockState = CursorLockMode.None;
        Host.Run(0.05f);
        Assert.Null(GlowStick.Held);
        Cursor.lockState = CursorLockMode.Locked;

        Host.Press(KeyCode.E);
        Assert.Same(s, GlowStick.Held);
        // Moving the stick to a height of 10 ends the hold; it is then put back 2.4 ahead so it
        // can be picked up once more.
        s.rb.position = new Vector3(0f, 10f, 0f);
        Host.Run(0.05f);
        Assert.Null(GlowStick.Held);

        s.rb.position = new Vector3(0f, 0.1f, 2.4f);
        Host.Press(KeyCode.E);
        Assert.Same(s, GlowStick.Held);
        // Destroying the GameDirector ends the hold.
        Object.Destroy(GameDirector.instance.gameObject);
        Host.Run(0.05f);
        Assert.Null(GlowStick.Held);
    }

    [Fact]
    public void The_hint_follows_the_hold_and_needs_a_locked_cursor_and_a_level()
    {
        Host.Load();
        Host.ThrowAndLand();
        Host.Press(KeyCode.E);
        Host.Run(0.05f);
        Assert.Contains("左键 = 扔出去 · 按 E = 放下", Host.Labels);
        Cursor.lockState = CursorLockMode.None;
        Host.Run(0.05f);
        // With the cursor free, the hold hint goes and only the count label "9/10" is left.
        Assert.Equal(new[] { "9/10" }, Host.Labels);
        Cursor.lockState = CursorLockMode.Locked;
        // In the main menu, after 1.05 s, nothing is drawn at all.
        SemiFunc.LevelKind = SemiFunc.Kind.MainMenu;
        Host.Run(1.05f);
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void A_lost_stick_is_put_back_near_the_player_and_one_at_rest_is_nudged()
    {
        Host.Load();
        GlowStick s = Host.ThrowAndLand();
        // A stick below -30 is put back near (0, 0.1, 0).
        s.rb.position = new Vector3(3f, -40f, 3f);
        Host.Run(0.05f);
        Assert.True(Host.Near(s.rb.position, new Vector3(0f, 0.1f, 0f), 0.2f), "below -30");

        // Trace: from a height of 300, falling at 20 m/s for 1.7 s leaves it near 300 − 34 − 14 ≈
        // 252, far from -30. Only the fast-fall rule can put it back.
        s.rb.position = new Vector3(100f, 300f, 0f);
        s.rb.velocity = new Vector3(0f, -20f, 0f);
        Host.Run(1.7f);
        Assert.True(Host.Near(s.rb.position, new Vector3(0f, 0.1f, 0f), 0.2f), "falling fast for 1.6 s");

        // The stick is placed at rest without gravity and with zero velocity, as checked. After 1
        // s it has been given a downward velocity.
        s.rb.useGravity = false;
        s.rb.position = new Vector3(0f, 1f, 2f);
        Assert.Equal(Vector3.zero, s.rb.velocity);
        Host.Run(1f);
        Assert.True(s.rb.velocity.y < 0f);
    }

    [Fact]
    public void Past_120_sticks_the_oldest_goes_and_below_minus_200_a_stick_is_removed()
    {
        Host.Load();
        Host.Join(2);
        // 121 remote spawns are laid out on a grid. After one frame only 120 remain, and id 1, the
        // oldest, is the one destroyed.
        for (int id = 1; id <= 121; id++) Host.SendSpawn(id, new Vector3(id % 10, 0.2f, 3 + id / 10));
        Host.Run(0.05f);
        Assert.Equal(120, Host.Sticks.Length);
        Assert.True(GlowStick.Remotes[1] == null);
        // A move to a height of -250 removes stick 50, leaving 119.
        Host.Send(Host.MAGIC, (byte)2, 50, 0f, -250f, 0f, 0f, 0f, 0f, 1f);
        Host.Run(0.05f);
        Assert.Equal(119, Host.Sticks.Length);
        Assert.True(GlowStick.Remotes[50] == null);
    }

    [Fact]
    public void New_ids_carry_the_actor_above_a_20_bit_sequence_and_are_never_0()
    {
        // Joining as actor 3 puts 3 in the bits above 20, and two consecutive ids differ by one in
        // the low 20 bits.
        PhotonNetwork.JoinRoom("room", 3);
        int a = Net.NewId(), b = Net.NewId();
        PhotonNetwork.LeaveRoom();
        Assert.Equal(3, a >> 20);
        Assert.Equal((a & 0xFFFFF) + 1, b & 0xFFFFF);
        // Drawing 2^20 (1,048,576) ids covers a full cycle of the 20-bit sequence, and none of
        // them is 0.
        Assert.DoesNotContain(0, Enumerable.Range(0, 0x100000).Select(_ => Net.NewId()));
    }

    [Fact]
    public void Events_without_the_magic_number_short_or_with_id_0_are_ignored()
    {
        Host.Load();
        Host.Join(2);
        int recv = Net.Recv;
        // These six sends cover a wrong magic number, the magic number cast to long, a missing
        // last field, a bare kind, a spawn with id 0 and a claim with new id 0. None creates a
        // stick or raises Net.Recv.
        Host.Send(0x1234, (byte)1, 5, 0f, 0.2f, 3f, 0f, 0f, 0f, (byte)0);
        Host.Send((long)Host.MAGIC, (byte)1, 5, 0f, 0.2f, 3f, 0f, 0f, 0f, (byte)0);
        Host.Send(Host.MAGIC, (byte)1, 5, 0f, 0.2f, 3f, 0f, 0f, 0f);
        Host.Send(Host.MAGIC, (byte)1);
        Host.Send(Host.MAGIC, (byte)1, 0, 0f, 0.2f, 3f, 0f, 0f, 0f, (byte)0);
        Host.Send(Host.MAGIC, (byte)5, 5, 0, 0f, 0.2f, 3f, 0f, 0f, 0f, 1f, 1f, 1f);
        Assert.Empty(Host.Sticks);
        Assert.Equal(recv, Net.Recv);

        // numbers may arrive widened: longs and doubles
        Host.Send(Host.MAGIC, 1L, 6L, 1.0, 0.2, 3.0, 0.0, 0.0, 0.0, 2L);
        Assert.Equal(new Vector3(1f, 0.2f, 3f), GlowStick.Remotes[6].transform.position);
        Assert.Equal(recv + 1, Net.Recv);
    }

    [Fact]
    public void A_claim_of_an_unknown_stick_is_ignored_and_a_known_new_id_is_not_duplicated()
    {
        Host.Load();
        Host.Join(2);
        // A claim naming an unknown old id 999 creates nothing.
        Host.Send(Host.MAGIC, (byte)5, 999, 77, 0f, 0.2f, 3f, 0f, 0f, 0f, 1f, 1f, 1f);
        Assert.Empty(Host.Sticks);

        Host.SendSpawn(10, new Vector3(1f, 0.2f, 3f));
        Host.SendSpawn(11, new Vector3(2f, 0.2f, 3f));
        GlowStick b = GlowStick.Remotes[11];
        // Claiming 10 as 11 while 11 already exists removes copy 10 and keeps the existing 11 as
        // the only stick, with no duplicate.
        Host.Send(Host.MAGIC, (byte)5, 10, 11, 1f, 0.2f, 3f, 0f, 0f, 0f, 1f, 1f, 1f);
        Host.Run(0.05f);
        Assert.Same(b, Host.Sticks.Single());
        Assert.Same(b, GlowStick.Remotes[11]);

        Host.Press(KeyCode.X);
        GlowStick mine = Host.Sticks.Single(s => !s.remote);
        // When another player claims the local stick's id, the local original is destroyed and a
        // remote copy under id 12 takes its place.
        Host.Send(Host.MAGIC, (byte)5, mine.netId, 12, 0f, 0.2f, 2f, 0f, 0f, 0f, 1f, 1f, 1f);
        Host.Run(0.05f);
        Assert.True(mine == null, "the local original goes when another player claims it");
        Assert.True(GlowStick.Remotes[12].remote);
    }
}
