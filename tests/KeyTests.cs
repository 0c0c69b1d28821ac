/*
 * Rewrites two shortcuts in the config file and restarts. It then checks that the old keys do
 * nothing, that the new keys resize the map panel and toggle the overview, and that the hint shows
 * the new binding.
 */
using System.IO;
using Xunit;
public class KeyTests
{
    [Fact]
    public void AShortcutChangedInTheConfigFileWorksAfterTheNextStartAndShowsInTheHints()
    {
        using (Session game = Session.Playing())
        {
            File.WriteAllText(game.ConfigFile, File.ReadAllText(game.ConfigFile)
                .Replace("LargerMapPanel = RightBracket", "LargerMapPanel = Period + LeftShift").Replace("ToggleOverview = F8", "ToggleOverview = M"));
            game.Start();
            // The old keys are pressed on purpose, so the asserts below prove the restart dropped
            // them.
            game.Run("load 1", "room Room_A 0 0 4 3", "press RightBracket", "press F8");
            string shown = game.Show();
            Assert.Contains("[ / . + LeftShift 面板大小", shown);
            Assert.Contains("小地图", shown);
            // Index 2 is the width, so 691 means the panel kept its size.
            Assert.Equal(691, Session.Place(shown, "地图")[2]);
            game.Run("press LeftShift Period", "press M");
            shown = game.Show();
            Assert.Contains("世界全图", shown);
            game.Run("press M");
            Assert.Equal(787, Session.Place(game.Show(), "地图")[2]);
        }
    }
}
