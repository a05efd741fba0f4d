// Playing together: the test world hosts on a loopback port and a second player is the built example joining it
// as a child process (Bob, the prank's target); then the rules the jobs rest on, in this process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using FishNet.Connection;
using FishNet.Serializing;
using HowToFishMon;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

public class NetTests
{
    /// <summary>
    /// Bob's Steam ID, passed to the child process with --steamid.
    /// </summary>
    const ulong BobSteam = 76561198390418793;
    /// <summary>
    /// The port this process listens on, chosen by the first Peer and shared by all later tests; 0
    /// means none has been chosen yet.
    /// </summary>
    static int _port;

    // ---- the jobs, with Bob in another process ----

    [Fact]
    public void BobSeesTheHostsFishMonBesideTheHostUntilItIsRecalled()
    {
        // The Cod goes into the host's party. The Perch is only written into Bob's save and is
        // never added here.
        TestWorld.Fresh();
        var mon = Catch("Cod");
        using var bob = new Peer(Catch("Perch", keep: false));
        TestWorld.Key(Plugin.SummonKey.Value);
        // Bob's console moves him and turns him toward the host, so the host's FishMon can come
        // into his view. Each of the 40 steps runs 0.2 s in both worlds.
        bob.Do("goto 0 -8", "aim Player");
        Assert.True(Until(bob, () => bob.Do("screen").Any(l => l.Contains("Player's")), 40));
        Assert.Contains(bob.Do("screen"), l => l.Contains(mon.DisplayName) && l.Contains("Lv." + mon.Level));
        // F6 toggles the host's menu: it is opened to find Bob on the Players tab and closed again
        // before the recall.
        TestWorld.Key(KeyCode.F6);
        TestWorld.Click("Players");
        Assert.Contains("\"Bob\"", TestWorld.Screen);
        TestWorld.Key(KeyCode.F6);
        TestWorld.Key(Plugin.SummonKey.Value);
        Assert.True(Until(bob, () => !bob.Do("screen").Any(l => l.Contains("Player's")), 40));
    }

    [Fact]
    public void TradingSwapsTheTwoFishMonOnceBothConfirm()
    {
        TestWorld.Fresh();
        var mine = Catch("Cod");
        var bobs = Catch("Perch", keep: false);
        using var bob = new Peer(bobs);
        TestWorld.Key(KeyCode.F6);
        TestWorld.Click("Players");
        // The host's Trade button sends the request; Bob opens his own menu and accepts it there.
        Assert.True(TestWorld.Click("Trade"));
        Assert.True(Until(bob, () => bob.Do("screen").Any(l => l.Contains("Player wants to trade"))));
        bob.Do("key F6", "click Players", "click Accept");
        Assert.True(Until(bob, () => Trade.State == Trade.Phase.Trading));
        // Each side clicks the same screen point to set an offer; the host's TheirOffer is filled
        // only once Bob's click has reached it.
        GUI.QueueClick(new Vector2(500, 316)); Engine.Frame();
        bob.Do("click 500 316");
        Assert.True(Until(bob, () => Trade.TheirOffer != null));
        Assert.True(TestWorld.Click("Confirm trade"));
        // Bob presses Confirm trade (disabled until the host's offer reaches him) until the swap is done.
        Assert.True(Until(bob, () => FishMonStorage.Party.Any(m => m.Uid == bobs.Uid) || bob.Do("click Confirm trade").Count < 0));
        // Bob's save file holding the host's Uid shows the swap reached his side. The host must
        // have lost the Cod and gained the Perch, marked as traded from "Bob", with a log line for
        // the trade.
        Assert.Contains(mine.Uid, File.ReadAllText(Path.Combine(bob.Data, "FishMon_save.json")));
        Assert.DoesNotContain(mine, FishMonStorage.Party);
        Assert.Equal("Bob", FishMonStorage.Party.First(m => m.Uid == bobs.Uid).TradedFrom);
        Assert.Contains(TestWorld.Log, l => l.Contains("Traded Cod (Lv " + mine.Level + ") for Perch"));
    }

    [Fact]
    public void ABattleEndsWithAWinnerAndPutsHpBack()
    {
        TestWorld.Fresh();
        var mine = Catch("Cod");
        using var bob = new Peer(Catch("Perch", keep: false));
        // Half HP is set and the old max kept, so the check afterwards allows for a level-up: with
        // MaxHp going from 40 to 44 and hp 20, the expected CurrentHp is 24.
        int hp = mine.CurrentHp = mine.MaxHp / 2, maxHp = mine.MaxHp;
        TestWorld.Key(KeyCode.F6);
        TestWorld.Click("Players");
        Assert.True(TestWorld.Click("Battle"));
        Assert.True(Until(bob, () => bob.Do("screen").Any(l => l.Contains("Player wants to battle"))));
        bob.Do("key F6", "click Players", "click Accept");
        Assert.True(Until(bob, () => Battle.InBattle));
        // The host's menu is closed again before the fight is left to run; up to 900 steps give it
        // about 180 s to end on its own.
        TestWorld.Key(KeyCode.F6);
        Assert.True(Until(bob, () => TestWorld.Log.Any(l => l.Contains("Battle with Bob over")), 900));
        Assert.Equal(Battle.Phase.Idle, Battle.State);
        Assert.Equal(hp + mine.MaxHp - maxHp, mine.CurrentHp);   // a level-up on the EXP adds its HP
        // Bob's output must report the same battle over, from his side, naming the host as Player.
        Assert.True(Until(bob, () => bob.Saw("Battle with Player over")));
    }

    [Fact]
    public void AClientPlaysByTheHostsSettingsAndKeepsItsOwnInItsCfg()
    {
        TestWorld.Fresh();
        // Bob's Perch at 100 HP under his own x2 (saved under x1, loaded doubled); the host already plays on Challenge (x1.5).
        var perch = Catch("Perch", keep: false);
        // Saved at 50 under x1, the Perch shows 100 under Bob's own x2 and 75 under the host's
        // x1.5. Its MaxHp is read here while the host is still on Normal, so ownMax is the max Bob
        // should show once he plays by his own values.
        perch.Level = 60; perch.CurrentHp = 50;
        int ownMax = perch.MaxHp;
        try
        {
            Presets.Set(Preset.Challenge);
            using var bob = new Peer(perch);
            // Bob opens his menu, reads the screen and closes it in one batch, repeated until the
            // host's Challenge settings have reached him.
            Assert.True(Until(bob, () => bob.Do("key F9", "screen", "key F9").Any(l => l.Contains("You're using the host's settings (Challenge)"))));
            Assert.Contains(bob.Do("key F9", "click Normal", "screen", "key F9"), l => l.Contains("Only the host can change the preset."));
            // Bob's cfg still holds his own Normal and x2, so the host's values are used while
            // joined but never written to his file.
            var cfg = File.ReadAllText(Path.Combine(bob.Data, Plugin.Guid + ".cfg"));
            Assert.Contains("Preset = Normal", cfg);
            Assert.Contains("FishHpMultiplier = 2", cfg);
            var party = bob.Do("key F6", "screen", "key F6");
            // perch.MaxHp, read again now that the host is on Challenge, gives the max Bob's party
            // shows while joined.
            Assert.Contains(party, l => l.Contains("75/" + perch.MaxHp));
            Assert.Contains(party, l => l.Contains("Heal All ($" + Plugin.HealAllCost.Value + ")"));
            // The host leaves: Bob plays by his own values again.
            World.Network.StopConnections();
            // After the host stops, Bob's price goes back to his own $25 and his HP back to 100 of
            // ownMax.
            Assert.True(Until(bob, () => bob.Do("key F6", "screen", "key F6").Any(l => l.Contains("Heal All ($25)"))));
            Assert.Contains(bob.Do("key F6", "screen", "key F6"), l => l.Contains("100/" + ownMax));
        }
        finally { World.Network.StartHost(_port); Presets.Set(Preset.Normal); }
    }

    [Fact]
    public void MoneyHealsSalesAndDigsHappenOnTheHostAndShowOnTheClient()
    {
        // Both worlds must show $500 before anything is spent; the medic is left at 1 HP so Heal
        // All has work to do.
        TestWorld.Fresh(500);
        var medic = Catch("Perch", keep: false, Ability.Medic);
        var merchant = Catch("Perch", keep: false, Ability.Merchant);
        var digger = Catch("Perch", keep: false, Ability.TreasureHunter);
        medic.CurrentHp = 1;
        using var bob = new Peer(medic, merchant, digger);
        Assert.True(Until(bob, () => bob.Do("status").Contains("money: $500")));
        bob.Do("key F6", "click Heal All", "key F6");
        // The heal is paid on the host: its money drops by HealAllCost, and Bob's status must then
        // show the same amount.
        Assert.True(Until(bob, () => MoneyManager.Money == 500 - Plugin.HealAllCost.Value));
        Assert.True(Until(bob, () => bob.Do("status").Contains("money: $" + MoneyManager.Money)));
        bob.Do("key F7", "hurt 30");
        // After "hurt 30" Bob reads 70/100. The loop waits for a health line still starting with 7
        // but no longer 70/100, so his health changed after the hurt.
        Assert.True(Until(bob, () => bob.Do("wait 1", "status").Any(l => l.StartsWith("health: 7") && l != "health: 70/100"), 40));
        bob.Do("key F8");
        int before = MoneyManager.Money;
        // With F8 pressed on Bob, killing a Cod near the origin must add exactly 20 to the host's
        // money and remove the Cod, and Bob's status must follow.
        World.Kill(World.Spawn(World.Prefab("Cod"), new Vector3(0f, 0f, 5f)).GetName());
        Assert.True(Until(bob, () => MoneyManager.Money == before + 20 && !World.Nearest("Cod"), 100));
        Assert.True(Until(bob, () => bob.Do("status").Contains("money: $" + MoneyManager.Money)));
        bob.Do("key F8", "wait 245");
        // After F8 again and 245 s of Bob's time, either more money arrives or a dead creature
        // appears. Either outcome counts as the dig, and the last check looks for the dead
        // creature in Bob's status when money did not rise.
        Assert.True(Until(bob, () => MoneyManager.Money > before + 20 || ItemManager.Items.Values.OfType<Creature>().Any(c => c && c.IsDead)));
        Assert.True(MoneyManager.Money > before + 20 || Until(bob, () => bob.Do("status").Any(l => l.StartsWith("creature:") && l.Contains(" dead "))));
    }

    [Fact]
    public void ThePranksterSendsThePrankAndOnlyTheTargetSeesIt()
    {
        TestWorld.Fresh();
        var me = Player.LocalPlayer;
        ulong was = me.SteamID;
        using var bob = new Peer();
        try
        {
            // The host takes Prank.Prankster as its SteamID so the key combination is accepted;
            // the old ID comes back in finally.
            me.SteamID = Prank.Prankster;
            TestWorld.Key(KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.M);
            Assert.Contains("Heron sent.", TestWorld.Screen);
            List<string> shown = null;
            // Within 10 steps Bob's screen must draw the texture with the size in that entry. The
            // GOTCHA text is absent at first, appears after 1.5 s more, and is gone 4 s after
            // that.
            Assert.True(Until(bob, () => (shown = bob.Do("screen")).Any(l => l.StartsWith("DrawTexture") && l.Contains(",918,918]")), 10));
            Assert.DoesNotContain(shown, l => l.Contains("GOTCHA"));
            Assert.Contains(bob.Do("wait 1.5", "screen"), l => l.Contains("GOTCHA! It's just a prank :)"));
            Assert.DoesNotContain(bob.Do("wait 4", "screen"), l => l.Contains("GOTCHA"));
            // The same combination pressed by Bob must show nothing on the host's screen half a
            // second later.
            bob.Do("key LeftControl+LeftShift+M");
            Engine.Run(0.5f);
            Assert.DoesNotContain("GOTCHA", TestWorld.Screen);
        }
        finally { me.SteamID = was; }
    }

    // ---- the rules ----

    [Fact]
    public void EveryMessageRoundTripsThroughItsSerializer()
    {
        // Each message goes through FishNet's generated writer and reader, and every public field
        // must come back equal; the non-ASCII name also exercises string encoding.
        TestWorld.Fresh();
        var v = new Vector3(1.5f, -2f, 3.25f);
        Same(new MonInfoMsg { Owner = 3, Out = true, SpeciesId = 7, Shiny = true, Stage = 1, Level = 42, Type1 = 3, Type2 = 9, Name = "Ködi" });
        Same(new MonPosMsg { Owner = 2, Pos = v, Yaw = 90f, State = 2, InWater = true, HpFrac = 0.5f });
        Same(new MonAttackMsg { Owner = 1, Kind = 3, Move = "Ember", Pos = v, Dir = -v, Eff = 2f, Crit = true, InWater = true });
        Same(new MonSettingsMsg { Payload = "{\"a\":\"b\"}" });
        Same(new MonSellMsg { ObjectId = 12 });
        Same(new MonPrankMsg { Owner = 5 });
        Same(new MonRewardMsg { Amount = 150 });
        Same(new MonAbilityMsg { Kind = 2, Ability = "Medic", Pos = v });
        Same(new MonStatusMsg { Owner = 4, Foe = true, ObjectId = 9, Cond = 5, Seconds = 2.5f });
        Same(new MonTradeMsg { Owner = 1, To = 2, Kind = 4, Session = 77, Payload = "x>y" });
        Same(new MonBattleMsg { Owner = 2, To = -1, Kind = 5, Session = 8, Payload = "D|tie" });
        // A default MonInfoMsg has a null Name, and it must read back as an empty string.
        Assert.Equal("", RoundTrip(new MonInfoMsg()).Name);
    }

    [Fact]
    public void TradeMessagesCountOnlyFromThePartnerInTheSameSession()
    {
        TestWorld.Fresh();
        var mine = Catch("Cod");
        var theirs = Catch("Perch", keep: false);
        var zed = Fake(99);
        try
        {
            // A Request from client 99 in session 5 becomes the only invite, and accepting it
            // starts the trade with Zed.
            Trade.OnMessage(new MonTradeMsg { Owner = 99, Kind = Trade.Request, Session = 5 });
            Trade.AcceptInvite(Trade.Invites.Single());
            // Offers from another client, or from the partner in another session, are dropped, so
            // TheirOffer stays null until the matching one arrives.
            Trade.OnMessage(new MonTradeMsg { Owner = 98, Kind = Trade.Offer, Session = 5, Payload = JsonConvert.SerializeObject(theirs) });
            Trade.OnMessage(new MonTradeMsg { Owner = 99, Kind = Trade.Offer, Session = 6, Payload = JsonConvert.SerializeObject(theirs) });
            Assert.Null(Trade.TheirOffer);
            Trade.OnMessage(new MonTradeMsg { Owner = 99, Kind = Trade.Offer, Session = 5, Payload = JsonConvert.SerializeObject(theirs) });
            Trade.SetOffer(mine);
            Trade.ConfirmNow();
            // A Confirm naming my Uid first does not finish the trade. The one that does, further
            // on, names theirs first.
            Trade.OnMessage(new MonTradeMsg { Owner = 99, Kind = Trade.Confirm, Session = 5, Payload = mine.Uid + ">" + theirs.Uid });
            Assert.Equal(Trade.Phase.Trading, Trade.State);
            // Withdrawing my own offer leaves my confirm standing, but a new offer from them
            // clears it.
            Trade.SetOffer(null);
            Assert.True(Trade.IConfirmed);
            Trade.OnMessage(new MonTradeMsg { Owner = 99, Kind = Trade.Offer, Session = 5, Payload = JsonConvert.SerializeObject(theirs) });
            Assert.False(Trade.IConfirmed);
            // They confirm first, then their FishMon faints before my confirm reaches them: nothing is swapped.
            Trade.OnMessage(new MonTradeMsg { Owner = 99, Kind = Trade.Confirm, Session = 5, Payload = theirs.Uid + ">" + mine.Uid });
            Trade.ConfirmNow();
            Assert.Equal(Trade.Phase.Trading, Trade.State);
            // An empty Offer withdraws theirs, so their earlier Confirm no longer counts; they
            // must offer and confirm again after my confirm before the swap happens.
            Trade.OnMessage(new MonTradeMsg { Owner = 99, Kind = Trade.Offer, Session = 5, Payload = "" });
            Trade.OnMessage(new MonTradeMsg { Owner = 99, Kind = Trade.Offer, Session = 5, Payload = JsonConvert.SerializeObject(theirs) });
            Trade.ConfirmNow();
            Trade.OnMessage(new MonTradeMsg { Owner = 99, Kind = Trade.Confirm, Session = 5, Payload = theirs.Uid + ">" + mine.Uid });
            Assert.Equal(Trade.Phase.Idle, Trade.State);
            // The received FishMon records the fake player's name as its source.
            Assert.Equal("Zed", FishMonStorage.Party.Single(m => m.Uid == theirs.Uid).TradedFrom);
            // A Cancel in the same session as a Request removes that invite again.
            Trade.OnMessage(new MonTradeMsg { Owner = 99, Kind = Trade.Request, Session = 7 });
            Trade.OnMessage(new MonTradeMsg { Owner = 99, Kind = Trade.Cancel, Session = 7 });
            Assert.Empty(Trade.Invites);
        }
        finally { Trade.Abort(); Gone(zed); }
    }

    [Fact]
    public void BattlesEndInAWinADrawOrOnTimeAndStrayMessagesAreIgnored()
    {
        TestWorld.Fresh();
        var mine = Catch("Cod");
        var theirs = JsonConvert.SerializeObject(Catch("Perch", keep: false));
        var zed = Fake(99);
        try
        {
            Fight(asked: true, theirs);
            // This Result comes from client 98 to everyone, so it is only shown as text; the next,
            // from Zed but with the wrong session, is ignored too, and the fight goes on.
            Battle.OnMessage(new MonBattleMsg { Owner = 98, To = -1, Kind = Battle.Result, Session = _sent.Session, Payload = "L|Ann beat Cy." });
            Engine.Frame();
            Assert.Contains("Ann beat Cy.", TestWorld.Screen);
            Battle.OnMessage(new MonBattleMsg { Owner = 99, Kind = Battle.Result, Session = _sent.Session + 1, Payload = "L|x" });
            Assert.Equal(Battle.Phase.Fighting, Battle.State);
            // A Result from the opponent starting with L ends the fight as a win on this side.
            Battle.OnMessage(new MonBattleMsg { Owner = 99, Kind = Battle.Result, Session = _sent.Session, Payload = "L|Zed's Perch fainted." });
            Assert.Equal(Battle.Phase.Idle, Battle.State);
            Engine.Frame();
            Assert.Contains("You won! Zed's Perch fainted.", TestWorld.Screen);

            Fight(asked: true, theirs);
            // A Result starting with D ends it as a draw.
            Battle.OnMessage(new MonBattleMsg { Owner = 99, Kind = Battle.Result, Session = _sent.Session, Payload = "D|draw" });
            Engine.Frame();
            Assert.Contains("Time's up! The battle is a draw.", TestWorld.Screen);

            // Out of time: the asker calls the draw and tells everyone, the other side gives it 10 s more.
            Fight(asked: true, theirs);
            // The asker ends the battle as soon as the limit passes, and the Result it broadcasts
            // on the next frame starts with 'D'.
            Engine.Frame(Battle.TimeLimit + 1f);
            Assert.Equal(Battle.Phase.Idle, Battle.State);
            Engine.Frame();
            Assert.Equal((byte)'D', (byte)_sent.Payload[0]);
            Fight(asked: false, theirs);
            // The asked side is still fighting 1 s past the limit and stops only after 10 s more.
            Engine.Frame(Battle.TimeLimit + 1f);
            Assert.Equal(Battle.Phase.Fighting, Battle.State);
            Engine.Frame(10f);
            Assert.Equal(Battle.Phase.Idle, Battle.State);
            // The log line's word between "over: " and the first comma gives the outcome, in
            // order: the win, the received draw, and the two time-outs.
            Assert.Equal(new[] { "Won", "Draw", "Draw", "Draw" }, TestWorld.Log.Where(l => l.Contains("Battle with Zed over: ")).Select(l => l.Split("over: ")[1].Split(',')[0]));
        }
        finally { Battle.Abort(); Gone(zed); }
    }

    // ---- helpers ----

    // A FishMon of that species for the host's party (keep) or for Bob's save.
    static FishMon Catch(string species, bool keep = true, Ability ability = Ability.None)
    {
        // Built from the species prefab; with keep false the FishMon exists only in memory until a
        // Peer writes it into Bob's save.
        var m = Species.CreateFromCreature(World.Prefab(species));
        if (ability != Ability.None) m.Ability = ability;
        if (keep) FishMonStorage.Add(m);
        return m;
    }

    static void Same<T>(T m) where T : struct { var back = RoundTrip(m); foreach (var f in typeof(T).GetFields()) Assert.Equal(f.GetValue(m), f.GetValue(back)); }
    static T RoundTrip<T>(T m) where T : struct
    {
        var w = new Writer();
        GenericWriter<T>.Write(w, m);
        var r = new Reader(w.ToArray());
        var back = GenericReader<T>.Read(r);
        // Remaining must be 0, so a field written but not read, or the reverse, fails even when
        // the compared values match.
        Assert.Equal(0, r.Remaining);
        return back;
    }

    // A player this world pretends is connected as clientId (for the rules, no process behind it).
    static Player Fake(int clientId)
    {
        var p = World.MakePlayer("Zed", 1);
        // Net.PlayerFor finds this player through its connection id; Fight looks Zed up as 99.
        p.Owner = new NetworkConnection(clientId);
        p.transform.position = new Vector3(0f, 1f, 10f);
        return p;
    }

    /// <summary>
    /// Unity destroys objects at the end of a frame, so one frame is run before the next test sees
    /// the world.
    /// </summary>
    static void Gone(Player p) { PlayerManager.Players.Remove(p); UnityEngine.Object.Destroy(p.gameObject); Engine.Frame(); }

    /// <summary>
    /// The last MonBattleMsg the server broadcast, caught by the handler below; Fight reads its
    /// Kind, Session and Payload.
    /// </summary>
    static MonBattleMsg _sent;
    /// <summary>
    /// The broadcast handler is registered once per process, though Fight runs many times.
    /// </summary>
    static bool _listening;

    // Brings a battle with Zed (clientId 99) to the fight: this player asked it (session read off the wire), or was asked (session 77).
    static void Fight(bool asked, string theirs)
    {
        if (asked)
        {
            if (!_listening) { World.Network.ServerManager.RegisterBroadcast<MonBattleMsg>((c, m, ch) => _sent = m); _listening = true; }
            // The request goes out on the next frame, and its session is taken from what was
            // broadcast.
            Battle.Ask(Net.PlayerFor(99));
            Engine.Frame();
            Assert.Equal(Battle.Request, _sent.Kind);
            // An Accept carrying the wrong session keeps the asker in Asking; only the matching
            // one leads to Start being broadcast.
            Battle.OnMessage(new MonBattleMsg { Owner = 99, Kind = Battle.Accept, Session = _sent.Session + 1, Payload = theirs });
            Assert.Equal(Battle.Phase.Asking, Battle.State);
            Battle.OnMessage(new MonBattleMsg { Owner = 99, Kind = Battle.Accept, Session = _sent.Session, Payload = theirs });
            Engine.Frame();
            Assert.Equal(Battle.Start, _sent.Kind);
        }
        else
        {
            // As the asked side: a Request to this client in session 77, accepted. A Start for
            // session 76 leaves it Waiting, and the Start for 77 carries Zed's FishMon with a
            // position and aim.
            Battle.OnMessage(new MonBattleMsg { Owner = 99, To = Net.MyClientId, Kind = Battle.Request, Session = 77 });
            Battle.AcceptInvite(Battle.Invites.Single());
            Battle.OnMessage(new MonBattleMsg { Owner = 99, Kind = Battle.Start, Session = 76, Payload = "{}" });
            Assert.Equal(Battle.Phase.Waiting, Battle.State);
            Battle.OnMessage(new MonBattleMsg { Owner = 99, Kind = Battle.Start, Session = 77, Payload = JsonConvert.SerializeObject(new { Mon = theirs, X = 0f, Y = 1f, Z = 5f, AX = 0f, AZ = 1f }) });
        }
        Assert.Equal(Battle.Phase.Countdown, Battle.State);
        // Both paths reach the countdown, and 3.2 s of play must be enough for it to reach
        // Fighting.
        Engine.Run(3.2f);
        Assert.Equal(Battle.Phase.Fighting, Battle.State);
    }

    // Runs this world and Bob's a little at a time until the condition holds (steps bounded).
    static bool Until(Peer bob, Func<bool> cond, int steps = 60)
    {
        // Each step checks first, then runs 0.2 s here and has Bob wait 0.2 s, blocking until he
        // answers. A frame then handles what arrived; with the default 60 steps that is about 12 s
        // of game time on each side.
        for (int i = 0; i < steps; i++)
        {
            if (cond()) return true;
            Engine.Run(0.2f);
            bob.Do("wait 0.2");
            Engine.Frame();
        }
        return cond();
    }
    static bool Until(Func<bool> cond) { for (int i = 0; i < 60 && !cond(); i++) Engine.Run(0.2f); return cond(); }

    // Bob: the built example joining this world as a child process, fed commands and read line by line.
    sealed class Peer : IDisposable
    {
        readonly Process _p;
        /// <summary>
        /// Filled from Bob's output on the reader thread, so every access holds the lock.
        /// </summary>
        readonly List<string> _out = new List<string>();
        /// <summary>
        /// Counts Do calls so each batch gets a marker no earlier output can contain.
        /// </summary>
        int _marks;
        public readonly string Data = Path.Combine(Path.GetTempPath(), "fishmon-bob-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Bob's client id as the host sees it, or -1 until he is among its players.
        /// </summary>
        public int Id => PlayerManager.Players.FirstOrDefault(p => p && p.SteamName == "Bob")?.Owner?.ClientId ?? -1;

        public Peer(params FishMon[] party)
        {
            // The first Peer chooses the port, starting at 47000 plus the process id modulo 900
            // and trying up to 50 ports. For process 12345 that is 47645 to 47694, so two test
            // processes usually start at different ports.
            if (_port == 0)
                for (int p = 47000 + Environment.ProcessId % 900, n = 0; n < 50 && _port == 0; p++, n++)
                    if (World.Listen(p)) _port = p;
            Directory.CreateDirectory(Data);
            // The save is written only when a party is given; a Peer with no FishMon gets no save
            // file.
            if (party.Length > 0) File.WriteAllText(Path.Combine(Data, "FishMon_save.json"), JsonConvert.SerializeObject(new { Party = party }));
            // Uses the dotnet host named in DOTNET_HOST_PATH when it is set, else dotnet from the
            // PATH; both pipes are redirected so commands can be fed and lines read.
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var a in new[] { ExampleDll(), "--join", _port.ToString(), "--data", Data, "--name", "Bob", "--steamid", BobSteam.ToString() }) psi.ArgumentList.Add(a);
            _p = Process.Start(psi);
            // The handler is attached before reading starts. A null line marks the end of the
            // stream and is skipped.
            _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.Add(e.Data); };
            _p.BeginOutputReadLine();
            // Polls for up to 30 s of real time, running 0.1 s of this world each pass so the host
            // can take the connection; it stops early if Bob exits.
            for (var until = DateTime.UtcNow.AddSeconds(30); Id < 0 && !_p.HasExited && DateTime.UtcNow < until; Thread.Sleep(20)) Engine.Run(0.1f);
            // Joining counts only once the host maps Bob's id to a player and lists him as a mod
            // player.
            Assert.True(Until(this, () => Net.PlayerFor(Id) != null && Net.ModPlayers().Any(p => p.SteamName == "Bob")), "Bob didn't join");
        }

        /// <summary>
        /// Searches all output since Bob started, not just one batch.
        /// </summary>
        public bool Saw(string text) { lock (_out) return _out.Any(l => l.Contains(text)); }

        // Sends the commands and returns what they printed (waits 20 s at most).
        public List<string> Do(params string[] commands)
        {
            // The marker is sent last as a command Bob doesn't know. His "unknown command" line
            // for it comes after everything the batch printed, so the lines between are the
            // batch's answer.
            string mark = "mark" + ++_marks;
            int from;
            lock (_out) from = _out.Count;
            foreach (var c in commands) _p.StandardInput.WriteLine(c);
            _p.StandardInput.WriteLine(mark);
            _p.StandardInput.Flush();
            var until = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < until)
            {
                lock (_out)
                {
                    int end = _out.FindIndex(from, l => l.Contains("unknown command: " + mark));
                    if (end >= 0) return _out.GetRange(from, end - from);
                }
                // If Bob exits, the wait ends and the timeout below is thrown at once.
                if (_p.HasExited) break;
                Thread.Sleep(5);
            }
            throw new TimeoutException("Bob didn't answer: " + string.Join(", ", commands));
        }

        public void Quit() { _p.StandardInput.WriteLine("quit"); _p.StandardInput.Flush(); _p.WaitForExit(20000); }

        public void Dispose()
        {
            // Kill(true) also ends Bob's child processes; errors here are ignored so the rest of
            // the teardown still runs.
            try { if (!_p.HasExited) _p.Kill(true); _p.WaitForExit(5000); } catch { }
            _p.Dispose();
            // Waits up to 200 frames of 20 ms, about 4 s, for the host to drop Bob, so the next
            // test starts without him.
            for (int i = 0; i < 200 && PlayerManager.Players.Any(p => p && p.SteamName == "Bob"); i++) { Thread.Sleep(20); Engine.Frame(); }
            try { Directory.Delete(Data, true); } catch { }
        }

        // The example is built beside the tests (the tests project references it): the same path with Example for the tests' folder.
        static string ExampleDll()
        {
            // Walks up from the test output folder, adding each folder passed to rel, and checks
            // for Example or example beside it with the same rel path. From
            // /src/tests/bin/Debug/run it ends by trying /src/Example/bin/Debug/run/Example.dll.
            var rel = "";
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d?.Parent != null; rel = Path.Combine(d.Name, rel), d = d.Parent)
                foreach (var name in new[] { "Example", "example" })
                    if (File.Exists(Path.Combine(d.Parent.FullName, name, rel, "Example.dll"))) return Path.Combine(d.Parent.FullName, name, rel, "Example.dll");
            throw new FileNotFoundException("Example.dll");
        }
    }
}
