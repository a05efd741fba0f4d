// The Mod Menu (presets, sliders, switches, key rows, reset) and the key conflict warning, run as the example runs them.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HowToFishMon;
using UnityEngine;
using Xunit;

public class ModMenuTests
{
    /// <summary>
    /// Reads the saved config file from disk on every use, so an assertion sees only what was
    /// written to the cfg, not the live in-memory values.
    /// </summary>
    static string Cfg => File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);
    /// <summary>
    /// Reads the stored Custom preset picks from the test world's data folder; the assertions
    /// expect keys in the form "Section/Key" with the value as a quoted string.
    /// </summary>
    static string CustomJson => File.ReadAllText(Path.Combine(TestWorld.Data, "FishMon_custom_settings.json"));

    [Fact]
    public void SlidersAndSwitchesApplyAtOnceAndClosingSavesTheCfg()
    {
        TestWorld.Fresh();
        float was = Plugin.CatchDifficulty.Value;
        // Difficulty is held at 0 only for the hook and the pickup, so a Cod lands in the party as
        // the lead; the old value is put back before the menu opens.
        Plugin.CatchDifficulty.Value = 0f;
        World.Hook("Cod"); Engine.Frame(); World.Pickup(); Engine.Frame();
        Plugin.CatchDifficulty.Value = was;
        var lead = FishMonStorage.Lead;
        // Halving current HP lets the test check that a new multiplier scales current HP with the
        // max: after Max HP goes to 4, the ratio must still be about one half (0.48 to 0.52), not
        // the old HP number.
        lead.CurrentHp = lead.MaxHp / 2;
        try
        {
            TestWorld.Key(Plugin.ModMenuKey.Value);
            // Custom comes first because under a preset the sliders are drawn disabled and ignore
            // input.
            Click("Custom");
            Slide("Max HP", 4f);
            Assert.Equal(4f, Plugin.FishHpMultiplier.Value);
            // The preview reads lead.MaxHp after the slide, so the menu must already show the new
            // max in the same frame the value changed.
            Assert.Contains($"has <b>{lead.MaxHp} HP</b> with these settings", TestWorld.Screen);
            Assert.InRange(lead.CurrentHp / (float)lead.MaxHp, 0.48f, 0.52f);

            // Scrolling down 400 brings the "Roam around you" row into view, since RowControls
            // matches only visible controls; the -4000 scroll afterwards is far enough to reach
            // the top again whatever the content height.
            GUI.QueueScroll(new Vector2(960, 500), 400); Engine.Frame();
            Press(RowControls("Roam around you").First(c => c.Kind == "Button"));
            Assert.False(Plugin.RoamAroundYou.Value);
            GUI.QueueScroll(new Vector2(960, 500), -4000); Engine.Frame();

            // Nothing about the file is checked before this: both changed values must appear in
            // the cfg once the menu is closed.
            Click("Close");
            Assert.DoesNotContain("FishMon Mod Menu", TestWorld.Screen);
            Assert.Contains("FishHpMultiplier = 4", Cfg);
            Assert.Contains("RoamAroundYou = false", Cfg);
        }
        finally { Plugin.RoamAroundYou.Value = true; Presets.Set(Preset.Normal); Close(); }
    }

    [Fact]
    public void KeyRowTakesTheNextKeySwapsWithTheActionThatHadItAndEscapeCancels()
    {
        TestWorld.Fresh();
        try
        {
            TestWorld.Key(Plugin.ModMenuKey.Value);
            // With the default keys, the Attack row carries the Emote clash warning; once G moves
            // to Party menu the warning must move with it.
            Assert.Contains(RowControls("Attack target"), c => c.Text.Contains("also the game's 'Emote' key"));
            Press(RowControls("Attack target").First(c => c.Kind == "Button"));
            Assert.Contains("Press a key...", TestWorld.Screen);
            // F6 already belongs to the Party menu, so the two keys swap: Attack G and Party F6
            // become Attack F6 and Party G, and the menu says which action took the old key.
            TestWorld.Key(KeyCode.F6);
            Assert.Equal(KeyCode.F6, Plugin.AttackKey.Value);
            Assert.Equal(KeyCode.G, Plugin.PartyKey.Value);
            Assert.Contains("F6 was already used for OpenParty, so that's now G.", TestWorld.Screen);
            // One more frame lets the menu redraw with the swapped bindings before the Party row's
            // warning is read.
            Engine.Frame();
            Assert.Contains(RowControls("Party menu"), c => c.Text.Contains("also the game's 'Emote' key"));

            Press(RowControls("Party menu").First(c => c.Kind == "Button"));
            // Escape while waiting for a key cancels the capture. The menu stays open, the prompt
            // goes, and the Party key is still G rather than Escape.
            TestWorld.Key(KeyCode.Escape);
            Assert.Contains("FishMon Mod Menu", TestWorld.Screen);
            Assert.DoesNotContain("Press a key...", TestWorld.Screen);
            Assert.Equal(KeyCode.G, Plugin.PartyKey.Value);
        }
        finally { Plugin.AttackKey.Value = KeyCode.G; Plugin.PartyKey.Value = KeyCode.F6; Close(); }
    }

    [Fact]
    public void ResetAllAsksThenResetsAllButKeysAndPresetSettings()
    {
        TestWorld.Fresh();
        try
        {
            Presets.Set(Preset.Challenge);
            Plugin.RoamRadius.Value = 12f;
            Plugin.StayKey.Value = KeyCode.K;
            TestWorld.Key(Plugin.ModMenuKey.Value);
            // The first click only asks: RoamRadius is still 12 until the confirmation is clicked.
            Click("Reset all to defaults");
            Assert.Equal(12f, Plugin.RoamRadius.Value);
            Click("Yes, reset all");
            // After the confirmation RoamRadius is 7 again, but the StayKey chosen before stays K.
            // The Challenge preset and its FishHpMultiplier of 1.5 are kept as well.
            Assert.Equal(7f, Plugin.RoamRadius.Value);
            Assert.Equal(KeyCode.K, Plugin.StayKey.Value);
            Assert.Equal(1.5f, Plugin.FishHpMultiplier.Value);
            Assert.Equal(Preset.Challenge, Presets.Current);
        }
        finally { Plugin.StayKey.Value = KeyCode.H; Presets.Set(Preset.Normal); Close(); }
    }

    [Fact]
    public void PresetsLockTheirSettingsAndCustomPicksAreKeptAndBroughtBack()
    {
        TestWorld.Fresh();
        try
        {
            TestWorld.Key(Plugin.ModMenuKey.Value);
            Click("Challenge");
            Assert.Equal(1.5f, Plugin.FishHpMultiplier.Value);
            Assert.Equal(1.25f, Plugin.BossDamageToFishMultiplier.Value);
            // Under Challenge the Max HP slider is drawn disabled, and sliding it leaves 1.5 in
            // place.
            Assert.False(RowControls("Max HP").First(c => c.Kind == "HorizontalSlider").Enabled);
            Slide("Max HP", 5f);
            Assert.Equal(1.5f, Plugin.FishHpMultiplier.Value);

            Click("Custom");
            Slide("Max HP", 3f);
            Assert.Equal(3f, Plugin.FishHpMultiplier.Value);
            // Normal applies its own 2, while the Custom pick of 3 is kept in the custom json.
            // Clicking Custom again puts 3 back.
            Click("Normal");
            Assert.Equal(2f, Plugin.FishHpMultiplier.Value);
            Assert.Contains("\"Battle/FishHpMultiplier\": \"3\"", CustomJson);
            Click("Custom");
            Assert.Equal(3f, Plugin.FishHpMultiplier.Value);
            Click("Close");
            // The chosen preset itself is saved in the cfg, by name, when the menu closes.
            Assert.Contains("Preset = Custom", Cfg);
        }
        finally { Presets.Set(Preset.Normal); Close(); }
    }

    [Fact]
    public void FirstRunPicksNormalUnlessSettingsWereAlreadyChanged()
    {
        TestWorld.Fresh();
        try
        {
            Plugin.SettingsPreset.Value = Preset.Custom;
            // With the preset set to Custom but no setting changed, Init(true) still chooses
            // Normal.
            Presets.Init(true);
            Assert.Equal(Preset.Normal, Presets.Current);
            Plugin.ExpMultiplier.Value = 3f;
            // Once ExpMultiplier differs, Init(true) chooses Custom instead, keeps 3, copies it
            // into the custom json and logs why.
            Presets.Init(true);
            Assert.Equal(Preset.Custom, Presets.Current);
            Assert.Equal(3f, Plugin.ExpMultiplier.Value);
            Assert.Contains("\"Battle/ExpMultiplier\": \"3\"", CustomJson);
            Assert.Contains(TestWorld.Log, l => l.Contains("You had changed FishMon settings, so the Custom preset is on."));
        }
        finally { Plugin.ExpMultiplier.Value = 1f; Plugin.SettingsPreset.Value = Preset.Normal; }
    }

    [Fact]
    public void FirstFrameInGameWarnsOfAFishMonKeyTheGameAlsoUses()
    {
        TestWorld.Fresh();
        try
        {
            NewSession();
            Assert.Contains(TestWorld.Log, l => l.Contains("FishMon key G (CommandAttack) is also the game's 'Emote' key. You can change it in the FishMon Mod Menu (F9) → Controls."));
            Assert.Contains("is also the game's 'Emote' key", TestWorld.Screen);
            // With Attack moved off G and the log cleared, a new session must log no clash at all,
            // so no other current FishMon key clashes.
            Plugin.AttackKey.Value = KeyCode.K;
            TestWorld.Log.Clear();
            NewSession();
            Assert.DoesNotContain(TestWorld.Log, l => l.Contains("is also the game's"));
        }
        finally { Plugin.AttackKey.Value = KeyCode.G; }
    }

    // The key check runs once a session, on its first frame in game: start it over.
    static void NewSession()
    {
        // Found by name through reflection, so renaming the controller's private field makes
        // GetField return null and this line throws.
        typeof(FishMonController).GetField("_checkedKeys", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(FishMonController.Instance, false);
        Engine.Frame();
    }

    /// <summary>
    /// Fails with the button's text when no such button was drawn, then runs a frame so the menu
    /// reacts.
    /// </summary>
    static void Click(string text) { Assert.True(TestWorld.Click(text), "no button " + text); Engine.Frame(); }
    /// <summary>
    /// Takes a control found by RowControls rather than by its text, and runs two frames after the
    /// queued click before anything is read.
    /// </summary>
    static void Press(GUI.Control c) { GUI.QueueClick(c.Screen.center); Engine.Frame(); Engine.Frame(); }
    /// <summary>
    /// The menu key toggles the menu, so it is pressed only while the title is on screen; pressing
    /// it on a closed menu would open it.
    /// </summary>
    static void Close() { if (TestWorld.Screen.Contains("FishMon Mod Menu")) TestWorld.Key(Plugin.ModMenuKey.Value); }

    static void Slide(string row, float v)
    {
        // Queues the value itself at the slider's centre rather than a drag position, then a frame
        // applies it.
        GUI.QueueSlider(RowControls(row).First(c => c.Kind == "HorizontalSlider").Screen.center, v);
        Engine.Frame();
    }

    // What the Mod Menu drew in the row with this label.
    static List<GUI.Control> RowControls(string label)
    {
        // The first visible label starting with the text wins, so a shorter label also matches any
        // longer label that begins with it.
        var l = GUI.Controls.First(c => c.Kind == "Label" && c.Visible && c.Text.StartsWith(label));
        // A row spans from 4 px above the label's top to 44 px below it: for a label at y = 200,
        // controls with 196 ≤ y < 244 count, so the first Button or slider found belongs to that
        // row.
        return GUI.Controls.Where(c => c.Visible && c.Screen.y >= l.Screen.y - 4 && c.Screen.y < l.Screen.y + 44).ToList();
    }
}
