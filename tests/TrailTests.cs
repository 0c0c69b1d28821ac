/*
 * Drives a Session through play, menu, new-game and quit commands to check the per-slot trail the
 * plug-in draws and saves. The tests cover when the slot's trail file appears, how steps become
 * marked pixels, and how files that cannot be read or archived are left alone. Trail builds gzip
 * files by hand and Pixels decodes them in the same layout: the Format integer, a tile count, then
 * for each tile an integer key and 2048 bytes of bits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
public class TrailTests
{
    /// <summary>
    /// Every trail file must begin with this integer, as Pixels asserts; the unreadable cases alter
    /// it.
    /// </summary>
    const int Format = 0x31544D41;
    [Fact]
    public void TheTrailIsDrawnSavedAndComesBackAsHistory()
    {
        using (Session game = Session.Playing())
        {
            game.Run("hero 22 15", "wait 0.1");
            string shown = game.Show();
            Assert.Equal(0, Session.Tiles(shown, "历史轨迹"));
            Assert.Equal(1, Session.Tiles(shown, "本次轨迹"));
            game.Run("press F7");
            Assert.Null(Session.Place(game.Show(), "本次轨迹"));
            // The file is still absent right after the key press but present after eight seconds,
            // so saving waits rather than happening at once.
            Assert.False(File.Exists(game.TrailFile));
            game.Run("wait 8");
            Assert.True(File.Exists(game.TrailFile));
            // Reloading slot 1 brings the saved trail back as one history tile.
            game.Run("menu", "load 1", "room Room_A 0 0 4 3", "wait 0.5");
            Assert.Equal(1, Session.Tiles(game.Show(), "历史轨迹"));
            game.Run("press F11");
            Assert.Null(Session.Place(game.Show(), "历史轨迹"));
        }
    }
    [Fact]
    public void ARoomChangeOrAJumpStartsANewSegment()
    {
        using (Session game = new Session())
        {
            // Steps of 39 world units draw one line through seven tiles of row 10; a room change,
            // and then a jump of 100 units, each only start a new dot in a tile of row 15.
            game.Run("load 1", "room Room_A 0 0 40 3", "wait 0.5", "press F8");
            foreach (string step in new[] { "hero 39 0", "hero 78 0", "hero 100 0", "room Room_B 0 -10 40 3", "hero 0 0" })
                game.Run(step, "wait 0.1");
            // Nine is the seven tiles of the line plus the dot after the room change and the dot
            // after the jump.
            Assert.Equal(9, Session.Tiles(game.Show(), "本次轨迹"));
        }
    }
    [Fact]
    public void EachStepMarksAThickLineFromTheLastPoint()
    {
        using (Session game = new Session())
        {
            // From atlas pixel (1841, 1282) to (1844, 1283): three steps, four points, each with
            // its right and lower neighbours.
            game.Run("load 1", "room Room_A 0 0 4 3", "wait 0.5",
                string.Format(CultureInfo.InvariantCulture, "hero {0} {1}", 30 / 76f, -10 / 76f), "wait 0.1", "menu");
            // At 7.6 atlas pixels per world unit, 30/76 and -10/76 units are 3 and 1 pixels, with
            // atlas y growing downward. The points are therefore (1841,1282), (1842,1282),
            // (1843,1283) and (1844,1283), and they give these ten pixels together with their
            // right and lower neighbours.
            int[][] expected = { new[] { 1841, 1282 }, new[] { 1842, 1282 }, new[] { 1843, 1282 }, new[] { 1841, 1283 }, new[] { 1842, 1283 },
                new[] { 1843, 1283 }, new[] { 1844, 1283 }, new[] { 1845, 1283 }, new[] { 1843, 1284 }, new[] { 1844, 1284 } };
            // Both sides are sorted, so the order of marking does not matter.
            Assert.Equal(expected.Select(p => p[0] + "," + p[1]).OrderBy(p => p), Pixels(game.TrailFile).OrderBy(p => p));
        }
    }
    [Fact]
    public void AnUnreadableTrailFileIsKeptAndNeverOverwritten()
    {
        byte[] tile = new byte[2048];
        // Each entry must be refused: bytes that are not gzip, a wrong format, a count of 737 with
        // no tiles after it, key 736, key 5 twice, a tile cut to 100 bytes and a stray byte after
        // the count. 736 is the number of 128-pixel tiles, 32 x 23, that cover a 4046 x 2893
        // atlas.
        byte[][] unreadable =
        {
            Encoding.ASCII.GetBytes("not gzip"),
            Trail(w => { w.Write(Format + 1); w.Write(0); }),
            Trail(w => { w.Write(Format); w.Write(737); }),
            Trail(w => { w.Write(Format); w.Write(1); w.Write(736); w.Write(tile); }),
            Trail(w => { w.Write(Format); w.Write(2); w.Write(5); w.Write(tile); w.Write(5); w.Write(tile); }),
            Trail(w => { w.Write(Format); w.Write(1); w.Write(5); w.Write(new byte[100]); }),
            Trail(w => { w.Write(Format); w.Write(0); w.Write((byte)0); }),
        };
        using (Session game = new Session())
        {
            Directory.CreateDirectory(Path.GetDirectoryName(game.TrailFile));
            for (int i = 0; i < unreadable.Length; i++)
            {
                File.WriteAllBytes(game.TrailFile, unreadable[i]);
                game.Run("load 1", "room Room_A 0 0 4 3", "wait 0.5", "hero 5 5", "wait 8", "menu");
                // Splitting on the message yields one more piece than there are occurrences, so
                // each file must add exactly one warning.
                Assert.Equal(i + 1, game.Log.ToString().Split(new[] { "Cannot load trail; keeping the original file" }, StringSplitOptions.None).Length - 1);
                // The waits and the menu would otherwise save the trail, so identical bytes show
                // that the file was never overwritten.
                Assert.Equal(unreadable[i], File.ReadAllBytes(game.TrailFile));
            }
        }
    }
    [Fact]
    public void ANewGameArchivesTheSlotsTrailAndStartsWithoutHistory()
    {
        using (Session game = Session.Playing())
        {
            game.Run("newgame 1", "room Room_A 0 0 4 3", "wait 0.5");
            Assert.Equal(0, Session.Tiles(game.Show(), "历史轨迹"));
            Assert.False(File.Exists(game.TrailFile));
            // Single demands exactly one archived copy in the slot's folder.
            string archived = Directory.GetFiles(Path.GetDirectoryName(game.TrailFile), "slot-1.trail.*.previous").Single();
            Assert.Contains("1993,1168", Pixels(archived));
        }
    }
    [Fact]
    public void ASlotWhoseArchiveFailedNeverLoadsItsOldTrailAgain()
    {
        using (Session game = new Session())
        {
            // In a save folder this deep, the slot's trail file keeps within the 4096-byte path
            // limit, but the name that it is archived under does not.
            while (game.TrailFile.Length < 4080) game.Saves = Path.Combine(game.Saves, new string('d', Math.Min(200, 4080 - game.TrailFile.Length - 1)));
            game.Start();
            game.Run("load 1", "room Room_A 0 0 4 3", "hero 20 15", "wait 0.5", "menu", "newgame 1", "newgame 2", "menu",
                "load 1", "room Room_A 0 0 4 3", "wait 0.5");
            Assert.Contains("Could not archive previous trail", game.Log.ToString());
            Assert.Equal(0, Session.Tiles(game.Show(), "历史轨迹"));
            Assert.True(File.Exists(game.TrailFile));
        }
    }
    [Fact]
    public void QuittingSavesTheTrailUnhooksTheNewGameAndRemovesTheHud()
    {
        using (Session game = Session.Playing())
        {
            game.Run("quit");
            Assert.True(File.Exists(game.TrailFile));
            Assert.Empty(Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            Patches patches = Harmony.GetPatchInfo(typeof(GameManager).GetMethod("StartNewGame"));
            // Harmony gives null or an empty prefix list once the hook is removed.
            Assert.True(patches == null || patches.Prefixes.Count == 0);
            game.Run("newgame 1");
            // With the prefix gone, starting a new game no longer moves the trail file aside.
            Assert.True(File.Exists(game.TrailFile));
        }
    }
    static byte[] Trail(Action<BinaryWriter> write)
    {
        using (MemoryStream memory = new MemoryStream())
        {
            // The writer must be disposed before ToArray so that the gzip stream writes its final
            // block; MemoryStream.ToArray still works after disposal.
            using (BinaryWriter writer = new BinaryWriter(new GZipStream(memory, CompressionMode.Compress))) write(writer);
            return memory.ToArray();
        }
    }
    /// <summary>The atlas pixels ("x,y") a trail file marks: tiles of 128 rows stored bottom-up, one bit a pixel.</summary>
    static List<string> Pixels(string path)
    {
        List<string> pixels = new List<string>();
        using (BinaryReader reader = new BinaryReader(new GZipStream(File.OpenRead(path), CompressionMode.Decompress)))
        {
            Assert.Equal(Format, reader.ReadInt32());
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                int key = reader.ReadInt32();
                byte[] bits = reader.ReadBytes(2048);
                // Bit n is byte n / 8, bit n % 8, at column n % 128 and row n / 128 counted from
                // the tile's bottom. Keys run 32 tiles to a row, so key 33 with bit 130 is pixel
                // (130, 254).
                for (int bit = 0; bit < 128 * 128; bit++)
                    if ((bits[bit >> 3] & 1 << (bit & 7)) != 0)
                        pixels.Add(key % 32 * 128 + bit % 128 + "," + (key / 32 * 128 + 127 - bit / 128));
            }
        }
        return pixels;
    }
}
