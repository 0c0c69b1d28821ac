/*
 * Covers three things: the pins of enabled layers and the hover label, markers hidden once
 * collected (live or through a loaded save), and the order in which Marker.IsCollected tries its
 * checks. The two play tests read the printed node tree through Session.Place, while the last test
 * calls IsCollected directly on hand-built player and scene data.
 */
using System.IO;
using Brabeza.Silksong;
using Xunit;
public class MarkerTests
{
    [Fact]
    public void PinsOfEnabledLayersShowAndTheHoveredOneNamesItself()
    {
        using (Session game = Session.Playing())
        {
            string shown = game.Show();
            int[] dash = Session.Place(shown, "冲刺披风"), shard = Session.Place(shown, "丝线碎片"), crest = Session.Place(shown, "猎人徽章");
            // The crest pin sits 15 pixels right of the shard pin on the same row.
            Assert.Equal(new[] { shard[0] + 15, shard[1] }, new[] { crest[0], crest[1] });
            // Show indents a child node under its parent, so the label here belongs to the watch
            // pin.
            Assert.Contains("旧怀表 (1365, 318, 16 x 16)\n        Label (1366, 318, 15 x 16) 物", shown);
            // This pin's layer is off until the settings option at (800, 615) is switched on, so
            // it is absent here.
            Assert.Null(Session.Place(shown, "寻找猎人"));
            Assert.Null(Session.Place(shown, "跳蚤商队"));
            // Adding 8 to each coordinate puts the mouse inside the pin rather than on its edge.
            game.Run("mouse " + (dash[0] + 8) + " " + (dash[1] + 8));
            // The hovered marker's name appears after the minimap title.
            Assert.Contains("小地图   冲刺披风", game.Show());
        }
    }
    [Fact]
    public void CollectedMarkersAreHiddenFromTheSaveAndLive()
    {
        using (Session game = Session.Playing())
        {
            // A live pickup hides the shard within half a second, without any reload.
            game.Run("pickup Shard Pickup", "wait 0.5");
            Assert.Null(Session.Place(game.Show(), "丝线碎片"));
            Directory.CreateDirectory(game.Saves);
            // Each entry marks a different route to collected: a player flag, a collectable
            // amount, a relic, a completed quest, a scene persistent bool and silkRegenMax of 3
            // for the heart.
            File.WriteAllText(Path.Combine(game.Saves, "user2.json"), "{'playerData': {'hasDash': true, 'silkRegenMax': 3,"
                + " 'Collectables': {'Old Watch': {'Amount': 1}}, 'Relics': {'Stone Tablet': {'IsCollected': true}},"
                + " 'QuestCompletionData': {'Hunter Quest': {'IsCompleted': true}}},"
                + " 'sceneData': {'PersistentBools': {'Room_A': {'Shard Pickup': true}}}}");
            // The quest layer is switched on next, so the quest pin's absence can only come from
            // the completed quest.
            game.Run("load 2", "room Room_A 0 0 4 3", "wait 0.5", "press F9");
            game.Click(800, 615);
            string shown = game.Show();
            foreach (string collected in new[] { "冲刺披风", "丝线碎片", "旧怀表", "古老石板", "红色记忆之心", "寻找猎人" })
                Assert.Null(Session.Place(shown, collected));
            // The crest pin still shows, so the layer is on and only the collected pins are
            // hidden.
            Assert.NotNull(Session.Place(shown, "猎人徽章"));
        }
    }
    [Fact]
    public void TheFirstCollectedCheckThatAppliesDecides()
    {
        PlayerData player = new PlayerData { hasDash = true, silkRegenMax = 3 };
        player.QuestCompletionData["Quest"] = new QuestData { IsCompleted = true };
        SceneData scenes = new SceneData();
        // playerFlag is a FieldInfo, so the flag is read by reflection from the named field.
        LiveMap.Marker marker = new LiveMap.Marker { playerFlag = typeof(PlayerData).GetField("hasDash"), memento = "Watch", quest = "Quest" };
        Assert.True(marker.IsCollected(player, scenes));
        // Without the flag, the memento decides, and the completed quest is not read.
        player.hasDash = false;
        Assert.False(marker.IsCollected(player, scenes));
        player.MementosDeposited["Watch"] = new MementoData { IsDeposited = true };
        Assert.True(marker.IsCollected(player, scenes));
        // A relic decides before the heart, which counts once silkRegenMax reaches 3 or its memory is visited.
        Assert.False(new LiveMap.Marker { relic = "Tablet", heart = true }.IsCollected(player, scenes));
        // The heart counts before the quest "Other" is looked up, and that quest has no completion
        // entry.
        Assert.True(new LiveMap.Marker { heart = true, quest = "Other" }.IsCollected(player, scenes));
        player.silkRegenMax = 2; player.scenesVisited.Add("Memory");
        Assert.True(new LiveMap.Marker { heart = true, memory = "Memory" }.IsCollected(player, scenes));
        // The quest alone decides when no earlier check is set.
        Assert.True(new LiveMap.Marker { quest = "Quest" }.IsCollected(player, scenes));
        scenes.PersistentBools["Room"] = new System.Collections.Generic.Dictionary<string, bool> { { "Item", true } };
        // The scene's persistent bool decides before the relic, which was never collected.
        Assert.True(new LiveMap.Marker { scene = "Room", id = "Item", relic = "Tablet" }.IsCollected(player, scenes));
    }
}
