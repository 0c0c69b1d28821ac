using System;
using System.IO;
using Brabeza.Silksong;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
public class StartUpTests
{
    [Fact]
    public void ComesUpWithItsHudAndTheNewGameHook()
    {
        using (new Session())
        {
            Assert.Single(Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            Assert.True(Object.FindObjectsByType<LiveMap>(FindObjectsInactive.Include, FindObjectsSortMode.None)[0].enabled);
            Patches patches = Harmony.GetPatchInfo(typeof(GameManager).GetMethod("StartNewGame"));
            Assert.Contains(patches.Prefixes, patch => patch.owner == "brabeza.silksong.livemap.history");
        }
    }
    [Fact]
    public void AWorldMapOfTheWrongSizeIsLoggedAndDisablesThePlugIn()
    {
        string world = Path.Combine(Path.GetDirectoryName(typeof(LiveMap).Assembly.Location), "world.png");
        byte[] original = File.ReadAllBytes(world);
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        try
        {
            byte[] smaller = (byte[])original.Clone();
            smaller[19] = 0;
            File.WriteAllBytes(world, smaller);
            Console.SetOut(log);
            using (new Session())
            {
                Assert.Contains("[Error:", log.ToString());
                Assert.Contains("Expected 4046 x 2893 map atlas", log.ToString());
                Assert.False(Object.FindObjectsByType<LiveMap>(FindObjectsInactive.Include, FindObjectsSortMode.None)[0].enabled);
                Assert.Empty(Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            }
        }
        finally
        {
            Console.SetOut(console);
            File.WriteAllBytes(world, original);
        }
    }
}
