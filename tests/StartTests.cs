using System.IO;
using System.Linq;
using HowToFishMon;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void PluginLoadsThroughTheChainloaderAndF6OpensTheParty()
    {
        TestWorld.Start();
        // Both counts must read zero at load, and no line may report a failed apply.
        Assert.Contains(TestWorld.StartLog, l => l.Contains("FishMon 1.3.1 loaded. 0 in party, 0 in box."));
        Assert.DoesNotContain(TestWorld.StartLog, l => l.Contains("Couldn't apply"));
        Assert.True(File.Exists(Path.Combine(TestWorld.Data, Plugin.Guid + ".cfg")));
        TestWorld.Fresh();
        // Pressing F6 must open the party screen, showing 0 of 6 slots and an empty box.
        TestWorld.Key(KeyCode.F6);
        Assert.Contains("Party (0/6)", TestWorld.Screen);
        Assert.Contains("\"Box (0)\"", TestWorld.Screen);
        // Clicking X must close the screen and clear the static UIOpen flag.
        TestWorld.Click("X");
        Assert.False(FishMonController.UIOpen);
    }
}
