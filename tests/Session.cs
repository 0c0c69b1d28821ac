using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
/// <summary>
/// A game run through the host program, with its own save and config folders; the engine's
/// state is global, so tests run one at a time.
/// </summary>
sealed class Session : IDisposable
{
    public static readonly string Guid = typeof(Brabeza.Silksong.LiveMap).GetCustomAttribute<BepInPlugin>().GUID;
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "livemap-" + System.Guid.NewGuid().ToString("N"));
    readonly StringWriter output = new StringWriter();
    readonly TextWriter console = Console.Out;
    /// <summary>What the plug-in logged to the console.</summary>
    public readonly StringWriter Log = new StringWriter();
    Host host;
    public Session()
    {
        Saves = Path.Combine(Folder, "saves");
        Console.SetOut(Log);
        Start();
    }
    /// <summary>In slot 1, in room Room_A (its map rectangle from (0, 0), 4 x 3), the hero at (20, 15).</summary>
    public static Session Playing()
    {
        Session game = new Session();
        game.Run("load 1", "room Room_A 0 0 4 3", "hero 20 15", "wait 0.5");
        return game;
    }
    /// <summary>The game's save folder, from the next Start on.</summary>
    public string Saves { get; set; }
    public string TrailFile { get { return Path.Combine(Saves, "BrabezaLiveMap", "slot-1.trail"); } }
    public string ConfigFile { get { return Path.Combine(Folder, "config", Guid + ".cfg"); } }
    /// <summary>Starts the game and the plug-in afresh, keeping the folders.</summary>
    public void Start()
    {
        if (host != null) host.Run("quit");
        Paths.ConfigPath = Path.Combine(Folder, "config");
        host = new Host(Saves, output);
    }
    public void Run(params string[] commands) { foreach (string command in commands) host.Run(command); }
    public void Click(int x, int y) { Run("mouse " + x + " " + y, "down", "up"); }
    public string Show()
    {
        output.GetStringBuilder().Clear();
        host.Run("show");
        return output.ToString();
    }
    /// <summary>The screen rectangle (x, y, width, height) of the first node of that name that show printed, or null.</summary>
    public static int[] Place(string shown, string node)
    {
        Match match = Regex.Match(shown, "^ *" + Regex.Escape(node) + @" \((-?\d+), (-?\d+), (\d+) x (\d+)\)", RegexOptions.Multiline);
        return match.Success ? match.Groups.Cast<Group>().Skip(1).Select(group => int.Parse(group.Value)).ToArray() : null;
    }
    /// <summary>How many trail tiles show under that trail layer.</summary>
    public static int Tiles(string shown, string layer)
    {
        Match match = Regex.Match(shown, "^( *)" + Regex.Escape(layer) + @" \(.*\n((\1 +路径 .*\n)*)", RegexOptions.Multiline);
        return match.Groups[3].Captures.Count;
    }
    public void Dispose()
    {
        host.Run("quit");
        Console.SetOut(console);
        Directory.Delete(Folder, true);
    }
}
