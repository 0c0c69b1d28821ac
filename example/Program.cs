// The host program: it plays the mod loader's and the game's part, so that a person can run the
// plug-in with typed commands, one a line (see README.md). Each command runs one frame.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Brabeza.Silksong;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
public sealed class Host
{
    readonly string saves;
    readonly TextWriter output;
    readonly GameManager game;
    readonly HeroController hero;
    readonly LiveMap plugin;
    readonly JToken markers;
    public Host(string saves, TextWriter output)
    {
        this.saves = saves; this.output = output;
        EngineLoop.Reset();
        Platform.Current = new DesktopPlatform(Path.GetFullPath(saves));
        GameObject manager = new GameObject("GameManager");
        Object.DontDestroyOnLoad(manager);
        game = manager.AddComponent<GameManager>();
        GameObject map = new GameObject("Game_Map");
        map.transform.SetParent(manager.transform, false);
        game.gameMap = map.AddComponent<GameMap>();
        GameObject heroObject = new GameObject("Hero");
        Object.DontDestroyOnLoad(heroObject);
        hero = heroObject.AddComponent<HeroController>();
        game.ReturnToMenu();
        // As the loader does: one object, kept across scenes, gets the plug-in as a component.
        GameObject loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        plugin = loader.AddComponent<LiveMap>();
        markers = JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(plugin.Info.Location), "markers.json")))["markers"];
    }
    /// <summary>Runs one command; false once the game has quit.</summary>
    public bool Run(string line)
    {
        string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        switch (words[0])
        {
            case "load": game.LoadGame(int.Parse(words[1]), saves); break;
            case "room":
                // The frame runs inside the transition, which ends with it.
                game.IsInSceneTransition = true;
                EngineLoop.LoadScene(words[1]);
                game.gameMap.SetRoom(words[1], new Vector2(Number(words[2]), Number(words[3])), new Vector2(Number(words[4]), Number(words[5])));
                if (game.playerData != null) game.playerData.scenesVisited.Add(words[1]);
                PlaceItems(words[1]);
                EngineLoop.Frame();
                game.IsInSceneTransition = false;
                return true;
            case "hero": hero.transform.position = new Vector3(Number(words[1]), Number(words[2]), 0); break;
            case "press": EngineLoop.Press(words.Skip(1).Select(key => (KeyCode)Enum.Parse(typeof(KeyCode), key)).ToArray()); break;
            case "mouse": EngineLoop.Pointer(Number(words[1]), Number(words[2])); break;
            case "down": EngineLoop.Button(true); break;
            case "up": EngineLoop.Button(false); break;
            case "pickup":
                string id = string.Join(" ", words.Skip(1));
                foreach (PersistentBoolItem item in Object.FindObjectsByType<PersistentBoolItem>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    if (item.GetId() == id) item.Value = true;
                break;
            case "newgame": game.profileID = int.Parse(words[1]); game.StartNewGame(); break;
            case "menu": game.ReturnToMenu(); break;
            case "unfocus": EngineLoop.Focus(false); break;
            case "wait": for (int frame = 1; frame < Number(words[1]) * 60; frame++) EngineLoop.Frame(); break;
            case "show": EngineLoop.Frame(); Show(); return true;
            case "quit": EngineLoop.Quit(); Object.Destroy(plugin.gameObject); return false;
            default: output.WriteLine("Unknown command: " + words[0]); return true;
        }
        EngineLoop.Frame();
        return true;
    }
    static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }
    /// <summary>The room holds, not yet taken, the pickups that the markers name in it.</summary>
    void PlaceItems(string room)
    {
        foreach (JToken marker in markers)
            if ((string)marker["scene"] == room && marker["id"] != null)
                new GameObject((string)marker["id"]).AddComponent<PersistentBoolItem>().Id = (string)marker["id"];
    }
    /// <summary>Prints the cursor, then each active HUD node: name, screen rectangle from the top-left (x, y, width x height) and text.</summary>
    void Show()
    {
        output.WriteLine("cursor " + (Cursor.visible ? "free" : "hidden"));
        foreach (Canvas canvas in Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            Show((RectTransform)canvas.transform, "");
    }
    void Show(RectTransform node, string indent)
    {
        if (!node.gameObject.activeSelf) return;
        Vector2 scale;
        Rect area = node.ScreenRect(out scale);
        Text text = node.GetComponent<Text>();
        output.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}{1} ({2:0}, {3:0}, {4:0} x {5:0}){6}", indent, node.name,
            area.x, Screen.height - area.y - area.height, area.width, area.height, text ? " " + text.text.Replace("\n", " | ") : ""));
        for (int i = 0; i < node.childCount; i++) Show((RectTransform)node.GetChild(i), indent + "  ");
    }
    static void Main(string[] args)
    {
        Host host = new Host(args.Length > 0 ? args[0] : "saves", Console.Out);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            try { if (!host.Run(line)) return; }
            catch (Exception error) when (error is FormatException || error is ArgumentException || error is IndexOutOfRangeException)
            {
                Console.WriteLine("Cannot read: " + line);
            }
        }
        host.Run("quit");
    }
}
