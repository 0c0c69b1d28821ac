/*
 * Checks the settings panel that F9 opens: it frees the cursor, its option rows flip between ○ and
 * ●, and a click at (1100, 450) closes it. A click at (1000, 450) starts a drag of the map panel.
 * Releasing the drag stores the position in the config file and reapplies it on the next start.
 * Escape, focus loss or a lost button cancel without writing, and drops past the screen stop at a
 * margin.
 */
using System.IO;
using System.Linq;
using Xunit;
public class PanelTests
{
    [Fact]
    public void TheSettingsPanelFreesTheCursorAndItsOptionsFlip()
    {
        using (Session game = Session.Playing())
        {
            game.Run("press F9");
            string shown = game.Show();
            // Show begins its output with the cursor state.
            Assert.StartsWith("cursor free", shown);
            Assert.Contains("○  任务", shown);
            game.Click(800, 615);
            shown = game.Show();
            Assert.Contains("●  任务", shown);
            Assert.NotNull(Session.Place(shown, "寻找猎人"));
            game.Click(1100, 450);
            shown = game.Show();
            Assert.StartsWith("cursor hidden", shown);
            Assert.Null(Session.Place(shown, "图层设置"));
            // The second F9 closes the panel again, which hides the cursor.
            game.Run("press F9", "press F9");
            Assert.StartsWith("cursor hidden", game.Show());
        }
    }
    [Fact]
    public void TheDroppedPanelStaysAndIsUsedOnTheNextStart()
    {
        using (Session game = Session.Playing())
        {
            game.Run("press F9");
            game.Click(1000, 450);
            // The drag moves the panel by the mouse offset: from (1217, 12) by (-900, +500) to
            // (317, 512).
            game.Run("mouse 1300 100", "down", "mouse 400 600");
            Assert.Contains("拖动地图 · 松开保存 · Esc 取消", game.Show());
            game.Run("up");
            Assert.Equal(new[] { 317, 512 }, Session.Place(game.Show(), "地图").Take(2));
            // The stored value is not the screen x of 317.
            Assert.Contains("MiniPositionX = 253", File.ReadAllText(game.ConfigFile));
            game.Start();
            game.Run("load 1", "room Room_A 0 0 4 3");
            Assert.Equal(new[] { 317, 512 }, Session.Place(game.Show(), "地图").Take(2));
        }
    }
    [Fact]
    public void EscapeFocusLossOrALostButtonCancelTheDrag()
    {
        using (Session game = Session.Playing())
        {
            string saved = File.ReadAllText(game.ConfigFile);
            foreach (string cancel in new[] { "press Escape", "unfocus", "lost" })
            {
                game.Run("press F9");
                game.Click(1000, 450);
                game.Run("mouse 1300 100", "down", "mouse 400 600");
                // Reports the button as released without an up event, so the next mouse move finds
                // it lost.
                if (cancel == "lost") UnityEngine.EngineLoop.Button(false, false);
                game.Run(cancel == "lost" ? "mouse 400 600" : cancel, "up");
                string shown = game.Show();
                // Each cancel puts the panel back at its starting place, (1217, 12).
                Assert.Equal(new[] { 1217, 12 }, Session.Place(shown, "地图").Take(2));
                Assert.StartsWith("cursor hidden", shown);
            }
            // None of the three cancels wrote the config file.
            Assert.Equal(saved, File.ReadAllText(game.ConfigFile));
        }
    }
    [Fact]
    public void APanelDraggedPastTheScreenEdgesStopsAtTheMargin()
    {
        using (Session game = Session.Playing())
        {
            // Each row gives the drop point, the expected panel x and y, then the config value
            // written for both MiniPositionX and MiniPositionY.
            foreach (int[] drop in new[] { new[] { 1919, 1079, 1217, 572, 1000 }, new[] { 0, 0, 12, 12, 0 } })
            {
                int[] panel = Session.Place(game.Show(), "地图");
                game.Run("press F9");
                game.Click(1000, 450);
                // Grabbing 5 pixels inside the panel's top-left corner keeps the press on the
                // panel wherever it currently sits.
                game.Run("mouse " + (panel[0] + 5) + " " + (panel[1] + 5), "down", "mouse " + drop[0] + " " + drop[1], "up");
                Assert.Equal(new[] { drop[2], drop[3] }, Session.Place(game.Show(), "地图").Take(2));
                Assert.Contains("MiniPositionX = " + drop[4] + "\nMiniPositionY = " + drop[4], File.ReadAllText(game.ConfigFile));
            }
        }
    }
}
