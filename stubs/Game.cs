// Stand-in for the game's own classes, which can't be had here: the game manager, its map, the
// hero, the save data the plug-in reads and the save-folder platform, with only the members the
// plug-in calls and what a host needs to play the game's part.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
public class GameManager : MonoBehaviour
{
    public const string MenuScene = "Menu_Title";
    public static GameManager UnsafeInstance { get; private set; }
    public GameMap gameMap;
    public PlayerData playerData;
    public SceneData sceneData;
    public int profileID;
    public bool IsInSceneTransition;
    protected void Awake() { UnsafeInstance = this; }
    public bool IsMenuScene() { return SceneManager.GetActiveScene().name == MenuScene; }
    public bool IsGameplayScene() { return !IsMenuScene() && playerData != null; }
    /// <summary>
    /// Starts the slot that profileID names with fresh save data. Kept out of line so that it can
    /// be patched.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartNewGame() { Play(new SaveGame()); }
    /// <summary>Loads a slot from its save file (userN.json in the folder), or fresh data when it has none.</summary>
    public void LoadGame(int slot, string saveFolder)
    {
        profileID = slot;
        string path = Path.Combine(saveFolder, "user" + slot + ".json");
        Play(File.Exists(path) ? JsonConvert.DeserializeObject<SaveGame>(File.ReadAllText(path)) : new SaveGame());
    }
    void Play(SaveGame save)
    {
        playerData = save.playerData ?? new PlayerData();
        sceneData = save.sceneData ?? new SceneData();
        EngineLoop.LoadScene("Start");
        Cursor.visible = false; Cursor.lockState = CursorLockMode.Locked;
    }
    public void ReturnToMenu()
    {
        EngineLoop.LoadScene(MenuScene);
        Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
    }
    sealed class SaveGame
    {
        public PlayerData playerData;
        public SceneData sceneData;
    }
}
/// <summary>
/// Holds the rooms as child objects. A room whose map rectangle is W map units wide spans
/// WorldUnitsPerMapUnit × W world units.
/// </summary>
public class GameMap : MonoBehaviour
{
    public const float WorldUnitsPerMapUnit = 10f;
    GameMapScene currentScene;
    GameObject currentSceneObj;
    Vector2 currentScenePos, currentSceneSize;
    /// <summary>Adds a room, or moves it where it is there already; position is its map rectangle's lower-left corner.</summary>
    public void SetRoom(string name, Vector2 position, Vector2 size)
    {
        GameMapScene room = Room(name);
        if (!room)
        {
            room = new GameObject(name).AddComponent<GameMapScene>();
            room.transform.SetParent(transform, false);
            room.BoundsSprite = new Sprite();
        }
        room.Position = position; room.Size = size;
    }
    /// <summary>Picks the room named as the active scene; with none, the current room is empty.</summary>
    public void UpdateCurrentScene()
    {
        currentScene = Room(SceneManager.GetActiveScene().name);
        currentSceneObj = currentScene ? currentScene.gameObject : null;
        currentScenePos = currentScene ? currentScene.Position : Vector2.zero;
        currentSceneSize = currentScene ? currentScene.Size : Vector2.zero;
    }
    GameMapScene Room(string name)
    {
        for (int i = 0; i < transform.childCount; i++)
            if (transform.GetChild(i).name == name) return transform.GetChild(i).GetComponent<GameMapScene>();
        return null;
    }
    /// <summary>Projects the hero's position in the room linearly into the room's map rectangle.</summary>
    Vector2 GetMapPosition(Vector2 hero, GameMapScene room, GameObject roomObject, Vector2 origin, Vector2 size)
    {
        Vector2 roomWorldSize = size * WorldUnitsPerMapUnit;
        return origin + Vector2.Scale(new Vector2(hero.x / roomWorldSize.x, hero.y / roomWorldSize.y), size);
    }
}
public class GameMapScene : MonoBehaviour
{
    public Sprite BoundsSprite;
    public Vector2 Position, Size;
}
public class HeroController : MonoBehaviour
{
    public static HeroController SilentInstance { get; private set; }
    protected void Awake() { SilentInstance = this; }
}
/// <summary>An item whose taken state the game keeps per scene, such as a pickup.</summary>
public class PersistentBoolItem : MonoBehaviour
{
    public string Id;
    public bool Value;
    public string GetId() { return Id; }
    public string GetSceneName() { return gameObject.scene.name; }
    public bool GetCurrentValue() { return Value; }
}
public class PlayerData
{
    public bool hasDash, hasHunterCrest;
    public int silkRegenMax;
    public HashSet<string> scenesVisited = new HashSet<string>();
    public CollectableItemsData Collectables = new CollectableItemsData();
    public SavedItems<MementoData> MementosDeposited = new SavedItems<MementoData>();
    public SavedItems<RelicData> Relics = new SavedItems<RelicData>();
    public SavedItems<QuestData> QuestCompletionData = new SavedItems<QuestData>();
}
/// <summary>Saved records by name; a name with none reads as a blank record.</summary>
public class SavedItems<T> : Dictionary<string, T> where T : new()
{
    public T GetData(string name)
    {
        T data;
        return TryGetValue(name, out data) ? data : new T();
    }
}
public class CollectableItemsData : SavedItems<CollectableItemsData.Data>
{
    public struct Data
    {
        public int Amount, AmountWhileHidden;
    }
}
public struct MementoData
{
    public bool IsDeposited;
}
public struct RelicData
{
    public bool IsCollected;
}
public struct QuestData
{
    public bool IsCompleted;
}
public class SceneData
{
    public PersistentBools PersistentBools = new PersistentBools();
}
/// <summary>Scene name, then item ID, to the item's saved state.</summary>
public class PersistentBools : Dictionary<string, Dictionary<string, bool>>
{
    public bool GetValueOrDefault(string sceneName, string id)
    {
        Dictionary<string, bool> scene;
        bool value;
        return TryGetValue(sceneName, out scene) && scene.TryGetValue(id, out value) && value;
    }
}
public class Platform : Object
{
    public static Platform Current;
}
public class DesktopPlatform : Platform
{
    string saveDirPath;
    public DesktopPlatform(string saveDirPath) { this.saveDirPath = saveDirPath; }
}
