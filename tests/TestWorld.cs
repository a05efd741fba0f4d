// One game world for the whole test run, started through World.Start as the example starts it; each test
// begins from a fresh save and an empty world.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HowToFishMon;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class TestWorld
{
    public static readonly List<string> Log = new List<string>();
    public static List<string> StartLog { get; private set; }
    public static string Data { get; private set; }
    static bool _started;

    public static void Start()
    {
        if (_started) return;
        _started = true;
        Data = Path.Combine(Path.GetTempPath(), "fishmon-tests-" + Guid.NewGuid().ToString("N"));
        Console.SetOut(new Tee());
        World.Start(new WorldOptions { Data = Data, PluginPath = typeof(Plugin).Assembly.Location, Money = 0 });
        StartLog = Log.ToList();
    }

    // A fresh start for one test: no FishMon, no save, nothing in the world, menus closed, money as asked.
    public static void Fresh(int money = 0)
    {
        Start();
        foreach (var it in ItemManager.Items.Values.ToList()) if (it) it.DestroyItem(0, 255);
        if (FishMonController.Active) { Input.Press(Plugin.SummonKey.Value); Engine.Frame(); }
        if (FishMonController.UIOpen) { Input.Press(KeyCode.Escape); Engine.Frame(); }
        PauseManager.IsPaused = false;
        File.Delete(Path.Combine(Data, "FishMon_save.json"));
        FishMonStorage.Load();
        MoneyManager.Money = money;
        Player.LocalPlayer.Vitals.Health = Player.LocalPlayer.Vitals.MaxHealth;
        Log.Clear();
        Engine.Run(0.2f);
    }

    public static void Key(params KeyCode[] keys) { Input.Press(keys); Engine.Frame(); }
    public static bool Click(string text) { bool ok = GUI.QueueClickText(text); Engine.Frame(); return ok; }
    public static string Screen => GUI.Dump();
}

// Keeps every line printed (the plug-in's log, the world's answers) for the tests to read.
class Tee : StringWriter
{
    string _line = "";
    public override void Write(char c)
    {
        if (c == '\n') { lock (TestWorld.Log) TestWorld.Log.Add(_line); _line = ""; } else if (c != '\r') _line += c;
    }
    public override void Write(string s) { foreach (var c in s ?? "") Write(c); }
    public override void WriteLine(string s) { Write(s); Write('\n'); }
}
