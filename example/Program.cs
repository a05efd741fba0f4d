// The host's part: loads FishMon.dll the way BepInEx does, makes the game world and takes typed commands.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

var o = new WorldOptions { PluginPath = Path.Combine(AppContext.BaseDirectory, "FishMon.dll") };
// Options are read as flag-value pairs, so a last flag with no value after it is skipped. An
// unknown flag ends the program with exit code 2 before the world starts. A number that fails to
// parse throws here, outside the command loop's catch.
for (int i = 0; i + 1 < args.Length; i += 2)
{
    string v = args[i + 1];
    switch (args[i])
    {
        case "--data": o.Data = v; break;
        case "--name": o.Name = v; break;
        case "--steamid": o.SteamId = ulong.Parse(v); break;
        case "--money": o.Money = int.Parse(v); break;
        case "--host": o.Host = int.Parse(v); break;
        case "--join": o.Join = int.Parse(v); break;
        default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
    }
}
World.Start(o);

// Uses the invariant culture, so "1.5" reads as one and a half whatever the machine's locale.
static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
string line;
while ((line = Console.ReadLine()) != null)
{
    var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines starting with # are skipped, so command scripts can carry comments.
    if (w.Length == 0 || w[0].StartsWith("#")) continue;
    // All words after the command, joined by single spaces: "sell  Big   Fish" gives "Big Fish".
    string rest = string.Join(" ", w.Skip(1));
    bool ok = true;
    // Any exception, such as a missing argument word or a bad number, prints one error line and
    // the loop reads on. ok keeps its true value in that case, so no "nothing to" line follows.
    try
    {
        switch (w[0])
        {
            case "wait": Engine.Run(F(w[1])); break;
            case "key": UnityEngine.Input.Press(w[1].Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray()); Engine.Frame(); break;
            case "click":
                // Two numeric words click at that point; anything else clicks by text. Queue turns
                // the void point click into true so both branches give ok, and a frame runs only
                // when something was queued.
                ok = w.Length == 3 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float cx)
                    && float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float cy)
                    ? Queue(() => GUI.QueueClick(new Vector2(cx, cy))) : GUI.QueueClickText(rest);
                if (ok) Engine.Frame();
                break;
            case "type": GUI.QueueText(new Vector2(F(w[1]), F(w[2])), string.Join(" ", w.Skip(3))); Engine.Frame(); break;
            case "slide": GUI.QueueSlider(new Vector2(F(w[1]), F(w[2])), F(w[3])); Engine.Frame(); break;
            case "scroll": ok = GUI.QueueScroll(new Vector2(F(w[1]), F(w[2])), F(w[3])); Engine.Frame(); break;
            case "screen": Console.WriteLine(GUI.Dump()); break;
            case "hook": World.Hook(rest); Engine.Frame(); break;
            case "pickup": ok = World.Pickup(); Engine.Frame(); break;
            case "spawn":
                float d = 8f;
                // A last word counts as the distance only when at least one name word comes before
                // it. "spawn Shark 12" spawns Shark at 12, while "spawn 12" spawns a prefab named
                // 12 at the default 8. A failed parse sets d to zero, but hasD is then false, so 8
                // is used.
                bool hasD = w.Length > 2 && float.TryParse(w[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                World.Spawn(World.Prefab(string.Join(" ", w.Skip(1).Take(w.Length - (hasD ? 2 : 1)))), World.InFront(hasD ? d : 8f)); Engine.Frame(); break;
            case "boss": World.Spawn(World.Prefab(rest), World.InFront(15f)); Engine.Frame(); break;
            case "aim": ok = World.Aim(rest); break;
            case "kill": ok = World.Kill(rest); Engine.Frame(); break;
            case "hurt": World.Hurt(int.Parse(w[1])); break;
            case "sell": ok = World.Sell(rest); Engine.Frame(); break;
            case "cast": ok = World.Cast(w.Length > 1 ? rest : "HotDog"); break;
            case "goto": World.Goto(F(w[1]), F(w[2])); break;
            case "island": World.Island(int.Parse(w[1])); break;
            case "world": World.HostWorld(rest); Engine.Frame(); break;
            case "status": Console.WriteLine(World.Status()); break;
            case "journal": Console.WriteLine(World.Journal()); break;
            case "quit": World.Quit(); return 0;
            default: Console.WriteLine("unknown command: " + w[0]); break;
        }
    }
    catch (Exception e) { Console.WriteLine("error: " + e.Message); }
    if (!ok) Console.WriteLine("nothing to " + w[0] + (rest.Length > 0 ? ": " + rest : ""));
}
World.Quit();
return 0;

// Wraps a void call so it can sit in the bool expression of the click command.
static bool Queue(Action a) { a(); return true; }
