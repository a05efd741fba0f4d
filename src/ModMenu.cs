/*
 * Draws an immediate-mode settings window from Unity's OnGUI, rebuilt from scratch every frame,
 * with rows laid out top to bottom in a scroll view by advancing the shared _y cursor within the
 * width _w. Each row helper (F, I, B, K) reads a BepInEx ConfigEntry, draws a control and writes
 * back only when the value actually changes. RowStart greys out rows whose entry the current
 * preset locks by clearing GUI.enabled, and ResetButton turns it back on at the end of each row.
 * Key rebinding takes two steps: K arms _listening on a click, then the public TickRebind polls
 * Input for the next key and passes it to SetKey, which swaps clashing bindings. Draw measures the
 * scroll content height at its end, and the next frame's scroll view uses that height.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HowToFishMon.Api;
using UnityEngine;

namespace HowToFishMon
{
    // Settings menu, drawn with OnGUI and the styles from Styles.cs.
    internal static class ModMenu
    {
        /// <summary>
        /// Public open flag; TickRebind drops a pending rebind as soon as this is false.
        /// </summary>
        public static bool Open;
        static Vector2 _scroll;
        /// <summary>
        /// _y is the layout cursor in scroll-view coordinates, reset to 6 at the start of each Draw
        /// and advanced by every row helper; _w is the row width, the view width minus 24.
        /// </summary>
        static float _y, _w;
        static bool _confirmReset;
        /// <summary>
        /// Content height of the scroll view as measured at the end of the last Draw; 1200 only
        /// serves the first frame, before any measurement exists.
        /// </summary>
        static float _contentH = 1200f;
        public static bool Listening => _listening != null;
        static ConfigEntry<KeyCode> _listening;          // key currently being rebound, if any
        /// <summary>
        /// Every KeyCode value, filled on first use by TickRebind and reused afterwards.
        /// </summary>
        static KeyCode[] _allKeys;
        /// <summary>
        /// The &lt; and &gt; buttons may push this below zero or past the end; DrawForceCatch wraps
        /// it back into range before reading it.
        /// </summary>
        static int _forcePick;                           // index of the species the 'Force next catch' picker is showing
        public static void CancelRebind() => _listening = null;

        /// <summary>
        /// vw and vh are the screen size the window is centred in; close is called by the Close
        /// button, after which Draw returns at once so nothing else is drawn that frame.
        /// </summary>
        public static void Draw(float vw, float vh, Action close)
        {
            // Width is fixed at 860 and height is capped at 780 while staying 40 below the screen
            // height, e.g. vh 700 gives H 660, placed at y 20.
            float W = 860, H = Mathf.Min(780, vh - 40);
            var win = new Rect((vw - W) / 2, (vh - H) / 2, W, H);
            Styles.Window(win, 76);

            GUI.Label(new Rect(win.x + 20, win.y + 12, 400, 36), "FishMon Mod Menu", Styles.Title);
            // Returning here is balanced because BeginScrollView has not been called yet.
            if (GUI.Button(new Rect(win.xMax - 100, win.y + 14, 80, 34), "Close", Styles.Button)) { close(); return; }
            GUI.Label(new Rect(win.x + 20, win.y + 50, W - 40, 22), _listening != null
                ? "<color=#ffe27a>Press the new key for this action (Esc or click the button again to cancel).</color>"
                : "Changes apply straight away and are saved when you close this menu. ↺ resets one setting to its default.", Styles.Dim);

            // The view starts 80 below the window top, leaving room for the title and hint, and
            // ends 60 above the bottom for the readout and reset buttons.
            var view = new Rect(win.x + 16, win.y + 80, W - 32, H - 140);
            Styles.Fill(view, Styles.PanelDark);
            _w = view.width - 24;
            // The content rect uses the previous frame's measured height, so a new or removed row
            // makes the scroll range lag by one frame.
            _scroll = GUI.BeginScrollView(view, _scroll, new Rect(0, 0, _w, _contentH));
            _y = 6;

            DrawPresets();
            Section("Controls");
            K(Plugin.ModMenuKey, "Mod Menu", "Open / close this settings menu.");
            K(Plugin.PartyKey, "Party menu", "Open / close your party, Box and Fishdex.");
            K(Plugin.SummonKey, "Send out / recall", "Throw out your lead FishMon, or call it back.");
            K(Plugin.SwapKey, "Swap FishMon", "Switch to the next healthy FishMon in your party.");
            K(Plugin.AttackKey, "Attack target", "Order your FishMon to attack what you're looking at.");
            K(Plugin.StayKey, "Stay / follow", "Tell your FishMon to stay put, or follow you again.");

            Section("Progression");
            F(Plugin.ExpMultiplier, "EXP rate", "How fast your FishMon level up (and evolve).", 0.1f, 10f, "x");

            Section("Your FishMon");
            F(Plugin.FishHpMultiplier, "Max HP", "Multiplies every FishMon's HP. Raise this if bosses one-shot them.", 0.5f, 10f, "x");
            F(Plugin.DamageToBossMultiplier, "Damage dealt", "How hard your FishMon hit bosses and creatures.", 0.1f, 10f, "x");
            F(Plugin.BossDamageToFishMultiplier, "Damage taken", "How hard bosses and creatures hit your FishMon. 0 = they can't be hurt.", 0f, 3f, "x");
            F(Plugin.AttackSpeedMultiplier, "Attack speed", "How often your FishMon leap at their target.", 0.25f, 4f, "x");
            F(Plugin.CompanionScale, "Size", "How big FishMon are out in the world (applies the next time one is sent out).", 0.3f, 3f, "x");
            B(Plugin.RoamAroundYou, "Roam around you", "Wander near you, mostly where you're looking, instead of trailing behind you.");
            F(Plugin.RoamRadius, "Roam distance", "How far from you a roaming FishMon may wander.", 3f, 20f, "m");
            B(Plugin.AutoSendNext, "Auto send next", "When your FishMon faints, send out the next healthy one.");
            B(Plugin.AttackEffects, "Attack effects", "Type-themed lights, splashes, lightning, trails and sounds.");

            Section("Enemies");
            // Under a locked preset the level sliders are replaced by read-only text whose levels
            // Presets computes.
            if (Presets.Locked)
            {
                Info("Enemy levels", $"{Presets.IslandText}: main bosses Lv. " +
                     $"{Presets.FoeLevel(true, true)}, mini bosses Lv. {Presets.FoeLevel(false, true)}, " +
                     $"wild creatures Lv. {Presets.FoeLevel(false, false)}. They go up with each island.");
            }
            else
            {
                I(Plugin.MiniBossLevel, "Mini boss level", "Battle level of mini bosses.", 1, 100, "");
                I(Plugin.BossLevel, "Main boss level", "Battle level of main bosses.", 1, 100, "");
                I(Plugin.WildFoeLevel, "Wild creature level", "Battle level of crabs, piranhas and other hostile creatures.", 1, 100, "");
            }
            F(Plugin.AggroRange, "Boss range", "Your FishMon go for a boss when it's this close to you.", 10f, 200f, "m");
            B(Plugin.FightWildCreatures, "Fight wild creatures", "Also attack hostile creatures that aren't bosses.");
            F(Plugin.WildAggroRange, "Wild creature range", "How close a hostile creature must be before your FishMon go for it.", 0f, 100f, "m");

            Section("Healing");
            F(Plugin.RegenPercentPerMinute, "Regen per minute", "HP healed per minute outside fights (fainted FishMon don't regen).", 0f, 100f, "%");
            I(Plugin.HealAllCost, "Heal All cost", "Price of Heal All in the party menu.", 0, 1000, "$");
            I(Plugin.ReviveCost, "Revive cost", "Price of reviving one fainted FishMon.", 0, 2000, "$");
            F(Plugin.ReviveHpPercent, "Revive HP", "How much HP a revived FishMon comes back with.", 1f, 100f, "%");

            Section("Abilities");
            I(Plugin.AbilityRerollCost, "Reroll cost", "Price of rerolling a FishMon's ability in the party menu.", 0, 2000, "$");


            Section("Held items");
            F(Plugin.ItemPriceMultiplier, "Item prices", "Scales the price of every item in the shop (party menu → Item tab). 0 = free.", 0f, 5f, "x");

            Section("Catching");
            B(Plugin.OnlyCatchHooked, "Only hooked fish", "Only fish you hooked with your own rod count as a catch.");
            if (Presets.Locked)
            {
                // The lowest and highest catch levels come from the preset instead of the config
                // entries.
                Presets.CatchRange(out int lo, out int hi);
                Info("Catch levels", $"{Presets.IslandText}: new catches are Lv. {lo} to {hi}. " +
                     "The top level goes up with each island.");
            }
            else
            {
                I(Plugin.MinCatchLevel, "Lowest catch level", "Lowest level a new catch can be.", 1, 100, "");
                I(Plugin.MaxCatchLevel, "Highest catch level", "Highest level a new catch can be.", 1, 100, "");
            }
            I(Plugin.MaxPartySize, "Party size", "How many FishMon you can carry (extras go to the Box).", 1, 12, "");
            F(Plugin.CatchDifficulty, "Catch difficulty", "How often fish break free. 0 = always catch, 1 = normal, 2 = twice as often.", 0f, 3f, "x");
            Section("Fishdex");
            F(Plugin.DexRewardMultiplier, "Reward money", "Scales the money from Fishdex milestones and new-species bonuses. 0 = items only.", 0f, 5f, "x");
            Section("Custom species");
            B(Plugin.OceanSpecies, "Ocean species", "FishMon's own ocean species. Restart the game to apply. Everyone in a lobby needs the same.");
            F(Plugin.CustomFishRarity, "How often they bite", "Compared to normal fish. Restart the game to apply.", 0f, 5f, "x");
            F(Plugin.CustomFishBrightness, "Brightness", "How bright their colours are. Restart the game to apply.", 0.4f, 1.2f, "x");

            DrawForceCatch();

            // Measured after the last row and before EndScrollView, so every row drawn this frame
            // counts toward the next frame's height.
            _contentH = _y + 10;
            GUI.EndScrollView();

            // Live readouts under the scroll view.
            var lead = FishMonController.Active ? FishMonController.Active.Mon : FishMonStorage.Lead;
            // 50 above the window bottom, just below the scroll view, which ends 60 above it.
            float ry = win.yMax - 50;
            if (lead != null) GUI.Label(new Rect(win.x + 20, ry, W - 260, 34),
                $"{lead.DisplayName} (Lv. {lead.Level}) has <b>{lead.MaxHp} HP</b> with these settings.", Styles.Small);

            // Resetting takes two clicks: the first sets _confirmReset, and from the next frame
            // Confirm and Cancel replace the single button.
            if (_confirmReset)
            {
                if (GUI.Button(new Rect(win.xMax - 350, ry, 160, 34), "Yes, reset all", Styles.DangerButton)) { ResetAll(); _confirmReset = false; }
                if (GUI.Button(new Rect(win.xMax - 180, ry, 160, 34), "Cancel", Styles.Button)) _confirmReset = false;
            }
            else if (GUI.Button(new Rect(win.xMax - 220, ry, 200, 34), "Reset all to defaults", Styles.Button)) _confirmReset = true;
        }

        /// <summary>Preset selector: instant, sensible balance for the whole game.
        /// Custom leaves everything as it is and lets the sliders below be used.</summary>
        static void DrawPresets()
        {
            Section("Preset");
            // The preset panel is 96 high, and _y is advanced by 102 to leave a 6 gap below it.
            var row = new Rect(4, _y, _w - 8, 96);
            Styles.Fill(row, new Color(1, 1, 1, 0.04f));
            float bw = 150;
            // One tab per preset in this fixed order; the tab matching Presets.Current is drawn
            // selected, and clicking any tab calls Presets.Set.
            var order = new[] { Preset.Normal, Preset.Challenge, Preset.Custom };
            for (int i = 0; i < order.Length; i++)
                if (Styles.Tab(new Rect(row.x + 10 + i * (bw + 8), row.y + 8, bw, 34), order[i].ToString(), Presets.Current == order[i]))
                    Presets.Set(order[i]);
            // In a lobby using the host's settings the text says so; otherwise it shows the
            // preset's description, adding a note about greyed-out rows while the preset is
            // locked.
            GUI.Label(new Rect(row.x + 14, row.y + 48, row.width - 28, 46), LobbySettings.FromHost
                ? $"<color=#ffd27a>You're using the host's settings ({Presets.Current}).</color>  " +
                  "<color=#9aa6bd>Only the host can change the preset and balance settings. Your own come back when you leave.</color>"
                : Presets.Describe(Presets.Current) + (Presets.Locked ? "  <color=#9aa6bd>Greyed-out settings are set by the preset; pick Custom to change them.</color>" : ""), Styles.SmallWrap);
            _y += 102;
        }

        /// <summary>A read-only panel: the value comes from the preset.</summary>
        static void Info(string label, string text)
        {
            // Uses the same 48-high panel and 52 advance as RowStart but leaves GUI.enabled alone,
            // since it has no control.
            Styles.Fill(new Rect(4, _y, _w - 8, 48), new Color(1, 1, 1, 0.04f));
            GUI.Label(new Rect(14, _y + 2, 260, 24), label + "  <size=12><color=#9aa6bd>(preset)</color></size>", Styles.SmallBold);
            GUI.Label(new Rect(14, _y + 24, _w - 30, 22), text, Styles.Dim);
            _y += 52;
        }

        static void ResetAll()
        {
            // Walks every entry in the plugin's config and writes its default back through
            // BoxedValue.
            foreach (var kv in Plugin.Instance.Config)
                // Leave the key bindings, the General section and anything the preset sets alone.
                if (kv.Key.Section != "Keys" && kv.Key.Section != "General" && !Presets.IsLocked(kv.Value))
                    kv.Value.BoxedValue = kv.Value.DefaultValue;
            FishMonController.ShowToast("FishMon settings reset to defaults.", null, 4f);
        }

        /// <summary>Debug control for rolling the next bite onto one chosen custom species
        /// from the API's registry.</summary>
        static void DrawForceCatch()
        {
            // Only species from the API's ordered list whose Live flag is set are offered.
            var species = FishMonAPI.Ordered().FindAll(d => d.Live);
            // No entry is passed, so this row is never preset-locked.
            var row = RowStart("Test: force next catch",
                species.Count == 0
                    ? "No custom species are in the game (switched off, or they failed to load: see the BepInEx log)."
                    : "The next fish to bite on any rod will be this one. Host only.");
            if (species.Count == 0) { GUI.enabled = true; return; }

            // Double modulo wraps negatives too: with 4 species, -1 becomes (-1 + 4) % 4 = 3 and 4
            // becomes 0.
            _forcePick = (_forcePick % species.Count + species.Count) % species.Count;
            var pick = species[_forcePick];
            // The index changes only after pick is read, so the new name shows on the next frame,
            // after wrapping.
            if (GUI.Button(new Rect(row.xMax - 420, row.y + 4, 34, 26), "<", Styles.Button)) _forcePick--;
            GUI.Label(new Rect(row.xMax - 380, row.y + 4, 150, 26), pick.Name, Styles.SmallRight);
            if (GUI.Button(new Rect(row.xMax - 220, row.y + 4, 34, 26), ">", Styles.Button)) _forcePick++;
            // The label reads Armed while FishMonAPI.Forced already holds this species' key; the
            // toast appears only if ForceNextCatch returns true.
            if (GUI.Button(new Rect(row.xMax - 175, row.y + 4, 125, 26),
                    FishMonAPI.Forced == pick.Key ? "<color=#9fffb0>Armed</color>" : "Force it", Styles.Button)
                && FishMonAPI.ForceNextCatch(pick.Key))
                FishMonController.ShowToast("The next bite will be " + pick.Name + ".", new Color(0.7f, 0.9f, 1f), 3f);
            GUI.enabled = true;
        }

        #region row widgets
        /// <summary>A heading for a group of related settings.</summary>
        static void Section(string title)
        {
            // A heading takes 36 of height in total: 6 above the label and 30 for it.
            _y += 6;
            GUI.Label(new Rect(8, _y, _w, 28), "<color=#9fd3ff>" + title + "</color>", Styles.BodyBold);
            _y += 30;
        }

        /// <summary>Starts a settings row: returns the background panel, and disables
        /// GUI while the field is locked by the preset.</summary>
        static Rect RowStart(string label, string desc, ConfigEntryBase e = null)
        {
            // A row is locked only when an entry is given and Presets.IsLocked reports it;
            // GUI.enabled stays false for the rest of the row until ResetButton restores it.
            bool locked = e != null && Presets.IsLocked(e);
            var panel = new Rect(4, _y, _w - 8, 48);
            Styles.Fill(panel, new Color(1, 1, 1, 0.04f));
            GUI.Label(new Rect(14, _y + 2, 260, 24), locked ? label + "  <size=12><color=#9aa6bd>(preset)</color></size>" : label, Styles.SmallBold);
            GUI.enabled = !locked;
            GUI.Label(new Rect(14, _y + 24, _w - 30, 22), desc, Styles.Dim);
            _y += 52;
            return panel;
        }

        /// <summary>
        /// Always the last widget of a row, so its closing GUI.enabled = true is what lifts a
        /// preset lock for whatever is drawn next.
        /// </summary>
        static bool ResetButton(Rect row, bool isDefault)
        {
            // A disabled GUI here means RowStart locked this row, so the reset button stays
            // disabled too; it is also disabled when the value is already the default.
            bool lockedOut = !GUI.enabled;
            GUI.enabled = !isDefault && !lockedOut;
            bool clicked = GUI.Button(new Rect(row.xMax - 40, row.y + 4, 34, 24), "↺", Styles.Button);
            GUI.enabled = true;
            return clicked;
        }

        /// <summary>
        /// Formats a value for its unit, e.g. 1.5 with "x" gives "1.50×" and 35 with "$" gives
        /// "$35"; an empty unit gives a plain whole number.
        /// </summary>
        static string Fmt(float v, string unit) => unit switch
        {
            "x" => v.ToString("0.00") + "×",
            "%" => v.ToString("0") + "%",
            "m" => v.ToString("0") + " m",
            "$" => "$" + v.ToString("0"),
            _ => v.ToString("0"),
        };

        static void F(ConfigEntry<float> e, string label, string desc, float min, float max, string unit)
        {
            var row = RowStart(label, desc, e);
            // Sliders with a max of 10 or less move in 0.05 steps and the rest in whole units,
            // e.g. Regen per minute (max 100) moves in 1% steps.
            float step = max <= 10 ? 0.05f : 1f;
            float nv = GUI.HorizontalSlider(new Rect(290, row.y + 9, row.width - 470, 16), e.Value, min, max);
            nv = Mathf.Round(nv / step) * step;
            // Only writes when the snapped value moves more than half a step, so a value off the
            // grid is not rewritten just by being drawn: a stored 1.23 snaps to 1.25, a difference
            // of 0.02, which is below 0.025.
            if (Mathf.Abs(nv - e.Value) > step * 0.5f) e.Value = nv;
            GUI.Label(new Rect(row.xMax - 170, row.y + 2, 120, 24), Fmt(e.Value, unit), Styles.SmallRight);
            // Approximately is used because the float may not equal its default exactly after
            // snapping.
            if (ResetButton(row, Mathf.Approximately(e.Value, (float)e.DefaultValue))) e.Value = (float)e.DefaultValue;
        }

        static void I(ConfigEntry<int> e, string label, string desc, int min, int max, string unit)
        {
            var row = RowStart(label, desc, e);
            float nv = GUI.HorizontalSlider(new Rect(290, row.y + 9, row.width - 470, 16), e.Value, min, max);
            // Rounds to the nearest whole number, e.g. 6.6 becomes 7.
            int picked = Mathf.RoundToInt(nv);
            // Only the wide money sliders have a max of 500 or more, and these snap to multiples
            // of 5 once the slider is moved. A raw 347.6 becomes 350.
            if (max >= 500 && picked != e.Value) picked = Mathf.RoundToInt(nv / 5f) * 5; // money/costs in steps of 5
            // Writing only on change stops the config being set again on every frame.
            if (picked != e.Value) e.Value = picked;
            GUI.Label(new Rect(row.xMax - 170, row.y + 2, 120, 24), Fmt(e.Value, unit), Styles.SmallRight);
            if (ResetButton(row, e.Value == (int)e.DefaultValue)) e.Value = (int)e.DefaultValue;
        }

        /// <summary>A key-rebind row: the button shows the current key; clicking it
        /// waits for the next key press.</summary>
        static void K(ConfigEntry<KeyCode> e, string label, string desc)
        {
            // Key rows pass no entry, so presets never lock them.
            var row = RowStart(label, desc);
            bool listening = e == _listening;
            string text = listening ? "<color=#ffe27a>Press a key...</color>" : "<b>" + Plugin.KeyName(e) + "</b>";
            // Clicking the armed row's button again cancels the rebind; clicking another row's
            // button moves the rebind to that entry.
            if (GUI.Button(new Rect(row.xMax - 210, row.y + 4, 160, 26), text, Styles.Button))
                _listening = listening ? null : e;
            // The game uses the key too; name it.
            string also = listening ? null : FishMonController.GameActionFor(e.Value);
            if (also != null)
                GUI.Label(new Rect(290, row.y + 4, row.width - 510, 24), "<color=#ffcc66>also the game's '" + also + "' key</color>", Styles.SmallRight);
            // Reset cancels any pending rebind and goes through SetKey, so a clash with the
            // default key is resolved by swapping.
            if (ResetButton(row, e.Value == (KeyCode)e.DefaultValue)) { _listening = null; SetKey(e, (KeyCode)e.DefaultValue); }
        }

        /// <summary>Grabs the next key press while a rebind is waiting.</summary>
        public static void TickRebind()
        {
            if (_listening == null) return;
            // Clearing _listening here stops key presses after the menu closes from being taken as
            // a binding.
            if (!Open) { _listening = null; return; }   // menu closed mid-rebind
            if (Input.GetKeyDown(KeyCode.Escape)) { _listening = null; return; }
            _allKeys ??= (KeyCode[])Enum.GetValues(typeof(KeyCode));
            foreach (var k in _allKeys)
            {
                if (k == KeyCode.None || k == KeyCode.Escape) continue;
                if (k == KeyCode.Mouse0 || k == KeyCode.Mouse1) continue; // would shadow normal gameplay
                // Skips JoystickButton0 and every KeyCode numbered above it.
                if (k >= KeyCode.JoystickButton0) continue;    // no joystick buttons
                // The first pressed key in enum order wins; _listening is cleared before SetKey so
                // the rebind ends even if the key is unchanged.
                if (Input.GetKeyDown(k)) { var entry = _listening; _listening = null; SetKey(entry, k); return; }
            }
        }

        /// <summary>Assigns a key, and hands the displaced binding the old key
        /// (so every action is always bound and no two collide).</summary>
        static void SetKey(ConfigEntry<KeyCode> e, KeyCode k)
        {
            var old = e.Value;
            // Rebinding to the same key does nothing and shows no toast.
            if (old == k) return;
            // Any other binding that already uses k gets the old key instead, with one toast per
            // binding moved, so two actions never end up sharing a key.
            foreach (var other in Plugin.KeyBindings)
                if (other != e && other.Value == k)
                {
                    other.Value = old;
                    FishMonController.ShowToast(Plugin.KeyName(k) + " was already used for " + other.Definition.Key + ", so that's now " + Plugin.KeyName(old) + ".", new Color(1f, 0.85f, 0.5f), 4f);
                }
            // The new key is assigned only after the clashing bindings have been moved away from
            // it.
            e.Value = k;
        }

        static void B(ConfigEntry<bool> e, string label, string desc)
        {
            var row = RowStart(label, desc, e);
            // Each click flips the value and shows green ON or red OFF.
            if (GUI.Button(new Rect(row.xMax - 170, row.y + 4, 120, 26), e.Value ? "<color=#9fffb0>ON</color>" : "<color=#ff9a9a>OFF</color>", Styles.Button))
                e.Value = !e.Value;
            // The reset button is enabled only when the value differs from the default and the row
            // is not preset-locked.
            if (ResetButton(row, e.Value == (bool)e.DefaultValue)) e.Value = (bool)e.DefaultValue;
        }
        #endregion
    }
}
