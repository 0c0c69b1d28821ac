/*
 * Starts a Session and checks that the plug-in comes up with exactly one Canvas, an enabled
 * LiveMap and a StartNewGame prefix owned by Session.Guid plus ".history". It then alters
 * world.png beside the plug-in assembly and checks that start-up logs the size error, leaves
 * LiveMap disabled and creates no Canvas.
 */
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
            Assert.Contains(patches.Prefixes, patch => patch.owner == Session.Guid + ".history");
        }
    }
    [Fact]
    public void AWorldMapOfTheWrongSizeIsLoggedAndDisablesThePlugIn()
    {
        string world = Path.Combine(Path.GetDirectoryName(typeof(LiveMap).Assembly.Location), "world.png");
        byte[] original = File.ReadAllBytes(world);
        try
        {
            byte[] smaller = (byte[])original.Clone();
            // Overwrites one header byte so the image no longer has the size named in the asserted
            // error, while original keeps the bytes for restoring.
            smaller[19] = 0;
            File.WriteAllBytes(world, smaller);
            using (Session game = new Session())
            {
                Assert.Matches(@"\[Error:[^]]+\] System.IO.InvalidDataException: Expected 4046 x 2893 map atlas", game.Log.ToString());
                Assert.False(Object.FindObjectsByType<LiveMap>(FindObjectsInactive.Include, FindObjectsSortMode.None)[0].enabled);
                Assert.Empty(Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            }
        }
        finally
        {
            // Restores the image even when an assertion fails, since every later session reads the
            // same world.png.
            File.WriteAllBytes(world, original);
        }
    }
}
