/*
 * Reads the map HUD through Session.Show while the player moves and keys are pressed, and checks
 * each view's labels, positions and limits. The last test calls LiveMap's private static Pressed
 * through reflection to check which key combinations count as a shortcut.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using Brabeza.Silksong;
using UnityEngine;
using Xunit;
public class ViewTests
{
    [Fact]
    public void TheMiniMapFollowsThePlayerInGameplayOnly()
    {
        using (Session game = Session.Playing())
        {
            string shown = game.Show();
            Assert.Contains("小地图   Room_A", shown);
            int[] pin = Session.Place(shown, "当前位置"), marker = Session.Place(shown, "冲刺披风");
            game.Run("hero 22 15", "wait 0.1");
            shown = game.Show();
            // Two world units are 0.2 map units, 15.2 atlas pixels, 31 screen pixels: the map
            // scrolls under the pin, which stays in the middle.
            Assert.Equal(pin, Session.Place(shown, "当前位置"));
            Assert.Equal(marker[0] - 31, Session.Place(shown, "冲刺披风")[0]);
            game.Run("room Far 100 100 2 2", "wait 0.5");
            Assert.Contains("小地图   当前位置暂不可用", game.Show());
            game.Run("menu");
            // Leaving gameplay for the menu removes the map entirely.
            Assert.Null(Session.Place(game.Show(), "地图"));
        }
    }
    [Fact]
    public void ViewKeysChangeTheViewWithinTheirRanges()
    {
        using (Session game = Session.Playing())
        {
            game.Run("press F8");
            Assert.Contains("世界全图   Room_A", game.Show());
            game.Run("press F10");
            string shown = game.Show();
            Assert.Contains("行进叠图   Room_A", shown);
            Assert.Contains("45%   1×", shown);
            Assert.Equal(1056, Session.Place(shown, "地图")[2]);
            // Ten rounds are enough to push each setting to its upper limit, and the values that
            // follow show they stop there.
            for (int i = 0; i < 10; i++) game.Run("press Equals", "press RightBracket", "press Period");
            shown = game.Show();
            Assert.Contains("86 x 24) 8×", shown);
            Assert.Equal(1824, Session.Place(shown, "地图")[2]);
            // These keys bring the values back down, to 90%, 1× and a third Place value of 1728.
            game.Run("press Alpha0", "press LeftBracket", "press Comma");
            shown = game.Show();
            Assert.Contains("90%   1×", shown);
            Assert.Equal(1728, Session.Place(shown, "地图")[2]);
            // Control with F6 leaves the map shown, while F6 alone hides it, so the modifier keeps
            // the shortcut from firing.
            game.Run("press LeftControl F6");
            Assert.NotNull(Session.Place(game.Show(), "地图"));
            game.Run("press F6");
            Assert.Null(Session.Place(game.Show(), "地图"));
        }
    }
    [Fact]
    public void AShortcutNeedsExactlyItsModifiers()
    {
        EngineLoop.Reset();
        MethodInfo pressed = typeof(LiveMap).GetMethod("Pressed", BindingFlags.Static | BindingFlags.NonPublic);
        // A fresh GUID names a throwaway config file, so no bindings from earlier runs are read.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg");
        ConfigFile file = new ConfigFile(path);
        ConfigEntry<KeyboardShortcut> chord = file.Bind("Keys", "Chord", new KeyboardShortcut(KeyCode.F7, KeyCode.LeftShift));
        ConfigEntry<KeyboardShortcut> control = file.Bind("Keys", "Control", new KeyboardShortcut(KeyCode.LeftControl));
        // Presses the keys, asks Pressed about the shortcut in that same frame, then runs one
        // frame before returning the answer.
        Func<ConfigEntry<KeyboardShortcut>, KeyCode[], bool> press = (shortcut, keys) =>
        {
            EngineLoop.Press(keys);
            bool result = (bool)pressed.Invoke(null, new object[] { shortcut });
            EngineLoop.Frame();
            return result;
        };
        Assert.True(press(chord, new[] { KeyCode.LeftShift, KeyCode.F7 }));
        // The bare main key, an extra RightAlt and the modifier alone all fail. A shortcut whose
        // main key is LeftControl and which has no modifiers fires on LeftControl alone.
        Assert.False(press(chord, new[] { KeyCode.F7 }));
        Assert.False(press(chord, new[] { KeyCode.LeftShift, KeyCode.RightAlt, KeyCode.F7 }));
        Assert.False(press(chord, new[] { KeyCode.LeftShift }));
        Assert.True(press(control, new[] { KeyCode.LeftControl }));
        File.Delete(path);
    }
}
