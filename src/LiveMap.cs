/*
 * Draws a screen-space map panel during gameplay showing the hero's position on a fixed-size atlas
 * image, collectible markers, and two walking trails. Each LateUpdate first runs UpdatePlayer,
 * which polls shortcuts, reads private fields of the game's map object by reflection to project
 * the hero into atlas pixels, and records that pixel into the session trail. RenderHUD then lays
 * out the panel, crops the atlas through a UV rectangle, and positions pins and trail tiles.
 * Trails are one-bit bitmaps split into 128-pixel tiles, loaded from and merged back into a gzip
 * file per save slot. A Harmony prefix on starting a new game archives that slot's old file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace Brabeza.Silksong
{
    [BepInPlugin("brabeza.silksong.livemap", "Silksong Live Map", "0.5.3")]
    public sealed class LiveMap : BaseUnityPlugin
    {
        /// <summary>
        /// Reflection flags for the game's non-public instance fields and the private projection
        /// method.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Matches the private GetMapPosition signature on GameMap; UpdatePlayer binds it to one
        /// GameMap instance and rebinds whenever gm.gameMap is a different object than boundMap.
        /// </summary>
        delegate Vector2 Project(Vector2 hero, GameMapScene room, GameObject roomObject, Vector2 origin, Vector2 size);
        Project project;
        GameMap boundMap;
        Texture2D atlas;
        /// <summary>
        /// valid means pixel holds a projection inside the atlas; playing means a gameplay scene is
        /// active. RenderHUD shows the panel only when visible and playing, and the viewport only
        /// when valid.
        /// </summary>
        bool valid, playing;
        /// <summary>
        /// sampleAfter throttles projection to one sample per 0.05 s; retryAfter is a longer
        /// back-off set after an invalid sample (0.4 s) or an exception (3 s).
        /// </summary>
        float sampleAfter, retryAfter;
        /// <summary>
        /// pixel is the hero in atlas pixels with y growing downward; lastWorld is the previous
        /// sampled world position, used to detect jumps.
        /// </summary>
        Vector2 pixel, lastWorld;
        /// <summary>
        /// Cursor visibility and lock mode captured when the settings panel opens, restored when it
        /// closes.
        /// </summary>
        bool settingsOpen, formerCursor;
        CursorLockMode formerLock;
        /// <summary>
        /// The PlayerData object the open trail belongs to; null means no trail is open and
        /// RecordTrail is not called.
        /// </summary>
        PlayerData trailOwner;
        /// <summary>
        /// Each of these is null if GameMap has no such field; Awake checks all four and disables
        /// the component instead of failing every frame.
        /// </summary>
        readonly FieldInfo roomField = typeof(GameMap).GetField("currentScene", Private);
        readonly FieldInfo objectField = typeof(GameMap).GetField("currentSceneObj", Private);
        readonly FieldInfo positionField = typeof(GameMap).GetField("currentScenePos", Private);
        readonly FieldInfo sizeField = typeof(GameMap).GetField("currentSceneSize", Private);
        /// <summary>
        /// Map units become atlas pixels as x = OriginX + mapX * 76 and y = OriginY - mapY * 76, so
        /// map y pointing up becomes pixel y pointing down. For example map (1, 2) gives pixel
        /// (1917, 1130).
        /// </summary>
        const float PixelsPerUnit = 76f, OriginX = 1841f, OriginY = 1282f;
        static readonly KeyCode[] ChordKeys = { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt,
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftCommand, KeyCode.RightCommand };
        /// <summary>
        /// True only on the frame the main key goes down while every configured modifier is held
        /// and no other key from ChordKeys is held. With F6 and no modifiers, Ctrl+F6 returns false
        /// because LeftControl is held but not required. A main key of None disables the shortcut.
        /// </summary>
        static bool Pressed(ConfigEntry<KeyboardShortcut> shortcut)
        {
            if (shortcut.Value.MainKey == KeyCode.None || !Input.GetKeyDown(shortcut.Value.MainKey)) return false;
            foreach (KeyCode needed in shortcut.Value.Modifiers)
                if (!Input.GetKey(needed)) return false;
            foreach (KeyCode other in ChordKeys)
            {
                // The main key itself is skipped so a shortcut whose main key is a modifier is not
                // rejected by its own key.
                if (other == shortcut.Value.MainKey || !Input.GetKey(other)) continue;
                bool required = false;
                foreach (KeyCode needed in shortcut.Value.Modifiers) required |= needed == other;
                if (!required) return false;
            }
            return true;
        }

        /// <summary>
        /// Bound in Awake, except settingsKey and hideCollected, which LoadMarkers binds; CreateHUD
        /// and BindDisplayHints read those two, so LoadMarkers must run before them.
        /// </summary>
        ConfigEntry<bool> visible, showTrail, overview, overlay, hideCollected, showHistory;
        ConfigEntry<KeyboardShortcut> mapKey, trailKey, overviewKey, overlayKey, settingsKey, historyKey;
        ConfigEntry<KeyboardShortcut> smallerKey, largerKey, lighterKey, darkerKey, zoomInKey, zoomOutKey, resetZoomKey;
        ConfigEntry<int> followZoom, worldZoom, overlayZoom, miniWidth, worldWidth, overlayWidth,
            overlayOpacity, miniOpacity, worldOpacity;
        /// <summary>
        /// Indexed by ViewIndex (0 mini, 1 whole map, 2 overlay). Values are per-mille of the free
        /// space left on screen, so a saved position carries over between resolutions.
        /// </summary>
        readonly ConfigEntry<int>[] positionX = new ConfigEntry<int>[3], positionY = new ConfigEntry<int>[3];
        /// <summary>
        /// handle is the scene handle the projection was last set up for, and -1 forces a room
        /// refresh on the next sample. slot is the profile ID the trail was opened for, and -1
        /// means none.
        /// </summary>
        int handle = -1, slot = -1;
        /// <summary>
        /// When set, the next recorded point starts a new segment instead of joining a line from
        /// lastTrailPoint.
        /// </summary>
        bool breakTrail = true;
        string roomName = "";
        /// <summary>
        /// Parallel to pins: CreateHUD creates pins[i] for markers[i] in the same order, and
        /// RenderHUD relies on matching indexes.
        /// </summary>
        Marker[] markers = new Marker[0];
        /// <summary>
        /// Decoded icon textures keyed by icon name, so markers sharing an icon share one texture;
        /// OnDestroy destroys them.
        /// </summary>
        readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();
        /// <summary>
        /// One toggle per distinct marker group, in first-seen order; RefreshOptions maps option
        /// labels from index 3 onward onto this list.
        /// </summary>
        readonly List<ConfigEntry<bool>> layerOptions = new List<ConfigEntry<bool>>();
        /// <summary>
        /// Pickup objects in the active scene keyed by their id, or by object name when the id is
        /// empty; rebuilt only when the scene, player data or slot changes.
        /// </summary>
        readonly Dictionary<string, PersistentBoolItem> livePickups = new Dictionary<string, PersistentBoolItem>();
        /// <summary>
        /// Per frame, how many shown pins share each atlas pixel, so overlapping pins can be fanned
        /// out.
        /// </summary>
        readonly Dictionary<Vector2Int, int> occupied = new Dictionary<Vector2Int, int>();
        int checkedScene = -1, checkedSlot = -1;
        readonly List<RawImage> pins = new List<RawImage>();
        readonly List<Button> settingsButtons = new List<Button>();
        /// <summary>
        /// Frame of the last accepted button click, used to drop a second delivery of the same
        /// click within one frame.
        /// </summary>
        int lastClickFrame = -1;
        readonly List<Text> optionLabels = new List<Text>();
        /// <summary>
        /// Overlay takes priority, then whole-map mode, else the mini map; CurrentOpacity and
        /// CurrentZoom choose between their three entries the same way.
        /// </summary>
        ConfigEntry<int> CurrentWidth { get { return !overlay.Value ? overview.Value ? worldWidth : miniWidth : overlayWidth; } }
        ConfigEntry<int> CurrentOpacity { get { return !overlay.Value ? overview.Value ? worldOpacity : miniOpacity : overlayOpacity; } }
        /// <summary>
        /// Binds a ranged int in the Display section; AdjustPercent reads that AcceptableValueRange
        /// back through a cast, so it only suits entries bound with such a range.
        /// </summary>
        ConfigEntry<int> Percent(string key, int initial, int min, int max, string description)
        {
            return Config.Bind("Display", key, initial, new ConfigDescription(description, new AcceptableValueRange<int>(min, max)));
        }
        void AdjustPercent(ConfigEntry<int> setting, int delta)
        {
            // Clamps to the entry's own range: mini width 93 plus 5 becomes 95, not 98.
            AcceptableValueRange<int> range = (AcceptableValueRange<int>)setting.Description.AcceptableValues;
            setting.Value = Mathf.Clamp(setting.Value + delta, range.MinValue, range.MaxValue);
        }
        /// <summary>
        /// Selects which saved panel position applies; overlay wins over whole-map mode.
        /// </summary>
        int ViewIndex { get { return overlay.Value ? 2 : overview.Value ? 1 : 0; } }
        /// <summary>
        /// Whole-map mode only counts when the overlay is off, because the overlay keeps its own
        /// follow-style zoom.
        /// </summary>
        bool WholeWorld { get { return !overlay.Value && overview.Value; } }
        /// <summary>
        /// history holds the trail loaded from disk, session the points recorded since the trail
        /// opened; FlushTrail ORs both into the saved file.
        /// </summary>
        readonly TrailLayer history = new TrailLayer { Tint = new Color(.35f, .82f, .92f, .9f) };
        readonly TrailLayer session = new TrailLayer { Tint = new Color(1f, .73f, .32f, 1f) };
        /// <summary>
        /// When the map is hidden this shows it in overlay mode whatever overlay was before; when
        /// visible it flips overlay. Hidden with overlay on gives visible with overlay still on.
        /// </summary>
        void ToggleOverlay()
        {
            overlay.Value = !visible.Value || !overlay.Value;
            visible.Value = true;
        }
        ConfigEntry<int> CurrentZoom
        {
            get { return !overlay.Value ? overview.Value ? worldZoom : followZoom : overlayZoom; }
        }
        /// <summary>
        /// Doubles every two steps: step 0 is 1×, step 1 about 1.41×, step 2 is 2×, step -2 is 0.5×
        /// and step 6 is 8×.
        /// </summary>
        float Magnification { get { return Mathf.Pow(2f, CurrentZoom.Value * .5f); } }
        void AdjustZoom(int delta)
        {
            ConfigEntry<int> zoom = CurrentZoom;
            // Same bounds as the zoom entries' configured range.
            zoom.Value = Mathf.Clamp(zoom.Value + delta, -2, 6);
        }
        /// <summary>
        /// Binds all settings, then loads the atlas, markers, HUD, shortcut hints and trail hook in
        /// that order; any exception disables the component, so LateUpdate never runs without an
        /// atlas or HUD.
        /// </summary>
        protected void Awake()
        {
            visible = Config.Bind("Display", "Visible", true);
            showTrail = Config.Bind("Display", "ShowTrail", true);
            showHistory = Config.Bind("Display", "ShowHistoricalTrail", true);
            historyKey = Config.Bind("Keys", "ToggleHistoricalTrail", new KeyboardShortcut(KeyCode.F11));
            overview = Config.Bind("Display", "WholeMap", false);
            mapKey = Config.Bind("Keys", "ToggleMap", new KeyboardShortcut(KeyCode.F6));
            trailKey = Config.Bind("Keys", "ToggleTrail", new KeyboardShortcut(KeyCode.F7));
            overviewKey = Config.Bind("Keys", "ToggleOverview", new KeyboardShortcut(KeyCode.F8));
            zoomInKey = Config.Bind("Keys", "ZoomIn", new KeyboardShortcut(KeyCode.Equals));
            zoomOutKey = Config.Bind("Keys", "ZoomOut", new KeyboardShortcut(KeyCode.Minus));
            resetZoomKey = Config.Bind("Keys", "ResetZoom", new KeyboardShortcut(KeyCode.Alpha0));
            followZoom = Config.Bind("Display", "FollowZoomStep", 0,
                new ConfigDescription("Half-octave zoom steps (0 = default).", new AcceptableValueRange<int>(-2, 6)));
            worldZoom = Config.Bind("Display", "WorldZoomStep", 0,
                new ConfigDescription("Half-octave zoom steps (0 = whole map).", new AcceptableValueRange<int>(-2, 6)));
            overlay = Config.Bind("Display", "NavigationOverlay", false);
            miniWidth = Percent("MiniWidthPercent", 36, 20, 95, "小地图宽度占屏幕宽度的百分比");
            worldWidth = Percent("WorldWidthPercent", 78, 20, 95, "全图宽度占屏幕宽度的百分比");
            overlayWidth = Percent("OverlayWidthPercent", 55, 20, 95, "行进叠图宽度占屏幕宽度的百分比");
            overlayOpacity = Percent("OverlayOpacityPercent", 45, 15, 100, "行进叠图底图的不透明度");
            miniOpacity = Percent("MiniOpacityPercent", 100, 15, 100, "小地图底图不透明度");
            worldOpacity = Percent("WorldOpacityPercent", 100, 15, 100, "全图底图不透明度");
            string[] names = { "Mini", "World", "Overlay" };
            for (int view = 0; view < names.Length; view++)
            {
                positionX[view] = Percent(names[view] + "PositionX", 1000, 0, 1000, "位置从左到右，千分比");
                positionY[view] = Percent(names[view] + "PositionY", view == 2 ? 500 : 0, 0, 1000, "位置从上到下，千分比");
            }
            overlayZoom = Config.Bind("Display", "OverlayZoomStep", 0,
                new ConfigDescription("行进叠图内容缩放", new AcceptableValueRange<int>(-2, 6)));
            overlayKey = Config.Bind("Keys", "ToggleNavigationOverlay", new KeyboardShortcut(KeyCode.F10));
            smallerKey = Config.Bind("Keys", "SmallerMapPanel", new KeyboardShortcut(KeyCode.LeftBracket));
            largerKey = Config.Bind("Keys", "LargerMapPanel", new KeyboardShortcut(KeyCode.RightBracket));
            lighterKey = Config.Bind("Keys", "LowerOverlayOpacity", new KeyboardShortcut(KeyCode.Comma));
            darkerKey = Config.Bind("Keys", "RaiseOverlayOpacity", new KeyboardShortcut(KeyCode.Period));
            try
            {
                if (roomField == null || objectField == null || positionField == null || sizeField == null)
                    throw new MissingFieldException("GameMap compass data");
                string folder = Path.GetDirectoryName(Info.Location);
                string mapPath = Path.Combine(folder, "world.png");
                atlas = new Texture2D(2, 2, TextureFormat.RGB24, false);
                // The atlas must be exactly MapWidth by MapHeight because the projection constants
                // and the trail tile grid assume that size.
                if (!atlas.LoadImage(File.ReadAllBytes(mapPath), true) || atlas.width != MapWidth || atlas.height != MapHeight)
                    throw new InvalidDataException("Expected 4046 x 2893 map atlas");
                atlas.wrapMode = TextureWrapMode.Clamp;
                // LoadMarkers runs before CreateHUD because pins are created from markers and it
                // binds the settings key and hide option; InitTrail installs the Harmony hook only
                // after everything else has loaded.
                LoadMarkers(Path.GetDirectoryName(mapPath));
                CreateHUD();
                BindDisplayHints();
                InitTrail();
                Logger.LogInfo("Map HUD and trail history ready");
            }
            catch (Exception error)
            {
                Logger.LogError(error);
                enabled = false;
            }
        }
        /// <summary>
        /// State is updated before rendering so RenderHUD uses this frame's projection; hudCanvas
        /// is checked because Awake may have failed before creating it.
        /// </summary>
        protected void LateUpdate()
        {
            UpdatePlayer();
            if (hudCanvas) RenderHUD();
        }
        void UpdatePlayer()
        {
            // Map and overview toggles are ignored while dragging the panel, since the dragged
            // position belongs to the current view.
            if (!positioning && Pressed(mapKey)) visible.Value = !visible.Value;
            if (Pressed(historyKey)) showHistory.Value = !showHistory.Value;
            if (Pressed(trailKey)) showTrail.Value = !showTrail.Value;
            // From the overlay this goes to the whole map; otherwise it flips whole-map mode. The
            // overlay is always switched off.
            if (!positioning && Pressed(overviewKey)) { overview.Value = overlay.Value || !overview.Value; overlay.Value = false; }
            GameManager gm = GameManager.UnsafeInstance;
            Scene scene = SceneManager.GetActiveScene();
            // Outside gameplay the settings panel closes and marker caches reset. The trail is
            // ended only on a menu scene or when there is no GameManager, so other non-gameplay
            // scenes keep it open.
            if (!gm || !gm.IsGameplayScene())
            {
                if (trailOwner != null && (!gm || gm.IsMenuScene())) EndTrail();
                SetSettings(false);
                // Clearing these forces RefreshMarkers to rebuild the pickup lookup on the next
                // gameplay frame.
                checkedPlayer = null; checkedScene = -1;
                playing = valid = false; breakTrail = true; handle = -1; return;
            }
            playing = true;
            if (!positioning && Pressed(overlayKey)) ToggleOverlay();
            // Escape only cancels while positioning; otherwise the settings key toggles the panel.
            if (positioning && Input.GetKeyDown(KeyCode.Escape)) SetSettings(false);
            else if (Pressed(settingsKey)) SetSettings(!settingsOpen);
            // Marker collection state is only refreshed while the map is shown, and not
            // mid-transition.
            if (visible.Value && !gm.IsInSceneTransition) RefreshMarkers(gm, scene);
            // Size, opacity and zoom keys act on the current view's own settings; only one zoom
            // action applies per frame.
            if (visible.Value && !positioning)
            {
                if (Pressed(largerKey)) AdjustPercent(CurrentWidth, 5);
                if (Pressed(smallerKey)) AdjustPercent(CurrentWidth, -5);
                if (Pressed(lighterKey)) AdjustPercent(CurrentOpacity, -10);
                if (Pressed(darkerKey)) AdjustPercent(CurrentOpacity, 10);
                if (Pressed(zoomInKey)) AdjustZoom(1);
                else if (Pressed(zoomOutKey)) AdjustZoom(-1);
                else if (Pressed(resetZoomKey)) CurrentZoom.Value = 0;
            }
            // Runs before the transition check so slot changes and periodic flushes still happen
            // during transitions.
            UpdateTrailSlot(gm);
            // Without a hero or map, or mid-transition, resetting handle makes the next good frame
            // treat the room as changed and refresh it.
            if (gm.IsInSceneTransition || !HeroController.SilentInstance || !gm.gameMap)
            { valid = false; breakTrail = true; handle = -1; return; }
            float now = Time.unscaledTime;
            bool roomChanged = handle != scene.handle || gm.gameMap != boundMap;
            // A room change bypasses the 0.05 s throttle but not retryAfter. A sample at 10.00 s
            // sets sampleAfter to 10.05, so a frame at 10.02 s returns here unless the room
            // changed.
            if (now < retryAfter || !roomChanged && now < sampleAfter) return;
            sampleAfter = now + .05f;
            try
            {
                GameMap map = gm.gameMap;
                if (map != boundMap)
                {
                    // The private method is looked up by name and bound to this map instance, so
                    // each sample calls it through the delegate without further reflection.
                    MethodInfo method = typeof(GameMap).GetMethod("GetMapPosition", Private);
                    project = (Project)Delegate.CreateDelegate(typeof(Project), map, method);
                    boundMap = map;
                }
                if (roomChanged || !valid)
                {
                    // The map updates its current scene before the four private fields are read,
                    // on room entry or after an invalid sample.
                    map.UpdateCurrentScene();
                    handle = scene.handle;
                    roomName = scene.name;
                    breakTrail = true;
                }
                Vector2 hero = HeroController.SilentInstance.transform.position;
                GameMapScene room = (GameMapScene)roomField.GetValue(map);
                GameObject roomObject = (GameObject)objectField.GetValue(map);
                Vector2 size = (Vector2)sizeField.GetValue(map);
                // Rejects missing room objects and zero, negative or huge room sizes before
                // projecting.
                valid = room && roomObject && room.BoundsSprite && size.x > 0 && size.y > 0
                     && size.x < 1e6f && size.y < 1e6f;
                if (valid)
                {
                    Vector2 mapPosition = project(hero, room, roomObject,
                        (Vector2)positionField.GetValue(map), size);
                    pixel = new Vector2(OriginX + mapPosition.x * PixelsPerUnit,
                        OriginY - mapPosition.y * PixelsPerUnit);
                    // The projected pixel must land inside the atlas; anything outside counts as
                    // unavailable.
                    valid = pixel.x >= 0 && pixel.y >= 0
                         && pixel.x < atlas.width && pixel.y < atlas.height;
                }
                // An invalid sample breaks the trail and waits 0.4 s before retrying.
                if (!valid) { breakTrail = true; retryAfter = now + .4f; return; }
                // 1600 is 40 squared: moving more than 40 world units between samples is treated
                // as a jump, so no line is drawn across it.
                if ((hero - lastWorld).sqrMagnitude > 1600f) breakTrail = true;
                lastWorld = hero;
                if (trailOwner != null) RecordTrail(pixel);
            }
            catch (Exception error)
            {
                // Any exception backs off for 3 s and logs a warning once per failed attempt.
                valid = false; breakTrail = true; retryAfter = now + 3f;
                Logger.LogWarning("Map projection unavailable: " + error.Message);
            }
        }
        /// <summary>
        /// Flushes the trail before anything else, removes the Harmony patch, clears the static
        /// instance only if it is this one, restores the cursor via SetSettings, and destroys the
        /// textures and HUD objects it created.
        /// </summary>
        protected void OnDestroy()
        {
            EndTrail();
            if (trailHooks != null) trailHooks.UnpatchSelf();
            if (runningMap == this) runningMap = null;
            SetSettings(false);
            foreach (Texture2D icon in icons.Values) Destroy(icon);
            if (hudCanvas) Destroy(hudCanvas.gameObject);
            if (panelFont) Destroy(panelFont);
            if (atlas) Destroy(atlas);
            if (playerTexture) Destroy(playerTexture);
        }
        /// <summary>
        /// Reads markers.json beside the atlas. Each flag must name a bool field on PlayerData,
        /// otherwise it throws and Awake disables the component. Each new group becomes a config
        /// toggle, and each icon name is loaded once from the icons folder.
        /// </summary>
        void LoadMarkers(string folder)
        {
            settingsKey = Config.Bind("Keys", "MapSettings", new KeyboardShortcut(KeyCode.F9));
            hideCollected = Config.Bind("Display", "HideCollected", true);
            markers = JsonConvert.DeserializeObject<MarkerFile>(
                File.ReadAllText(Path.Combine(folder, "markers.json"))).markers;
            Dictionary<string, ConfigEntry<bool>> layers = new Dictionary<string, ConfigEntry<bool>>();
            foreach (Marker marker in markers)
            {
                if (!string.IsNullOrEmpty(marker.flag))
                {
                    marker.playerFlag = typeof(PlayerData).GetField(marker.flag);
                    if (marker.playerFlag == null || marker.playerFlag.FieldType != typeof(bool))
                        throw new InvalidDataException("Unknown player flag " + marker.flag);
                }
                // The out argument fills marker.layer directly; only the first marker of a group
                // binds a new entry, and two named groups start switched off.
                if (!layers.TryGetValue(marker.group, out marker.layer))
                {
                    marker.layer = Config.Bind("Layers", marker.group, marker.group != "任务" && marker.group != "商队");
                    layers.Add(marker.group, marker.layer); layerOptions.Add(marker.layer);
                }
                // Cached icons are assigned through the out argument; unseen names are decoded
                // from icons/<name>.png and added to the cache.
                if (!string.IsNullOrEmpty(marker.icon) && !icons.TryGetValue(marker.icon, out marker.texture))
                {
                    marker.texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!marker.texture.LoadImage(File.ReadAllBytes(
                        Path.Combine(folder, "icons", marker.icon + ".png")), true))
                        throw new InvalidDataException("Invalid icon " + marker.icon);
                    icons.Add(marker.icon, marker.texture);
                }
            }
            // CreateHUD falls back to the built-in font if this leaves panelFont unset.
            panelFont = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei UI", "Microsoft YaHei", "Arial Unicode MS" }, 14);
            Logger.LogInfo("Loaded " + markers.Length + " wiki markers");
        }
        /// <summary>
        /// Recomputes each marker's collected flag at most every 0.45 s, or at once when the player
        /// data, slot or scene changes.
        /// </summary>
        void RefreshMarkers(GameManager gm, Scene scene)
        {
            bool changed = checkedPlayer != gm.playerData || checkedSlot != gm.profileID || checkedScene != scene.handle;
            if (!changed && Time.unscaledTime < refreshAt) return;
            // Bails out before advancing refreshAt, so it retries next frame once the data is
            // available.
            if (gm.IsInSceneTransition || gm.playerData == null || gm.sceneData == null) return;
            if (changed)
            {
                checkedPlayer = gm.playerData; checkedSlot = gm.profileID; checkedScene = scene.handle;
                livePickups.Clear();
                // Includes inactive objects but keeps only those in the active scene; a later
                // object with the same key replaces an earlier one.
                foreach (PersistentBoolItem item in FindObjectsByType<PersistentBoolItem>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    if (item.gameObject.scene.handle == scene.handle)
                    {
                        string id = item.GetId();
                        livePickups[string.IsNullOrEmpty(id) ? item.name : id] = item;
                    }
            }
            refreshAt = Time.unscaledTime + .45f;
            foreach (Marker marker in markers)
            {
                // Saved state is checked first. A live pickup is only consulted when saved state
                // says not collected, and only if its scene name matches the marker's scene and it
                // has a non-empty id.
                marker.collected = marker.IsCollected(checkedPlayer, gm.sceneData);
                PersistentBoolItem live;
                if (!marker.collected && !string.IsNullOrEmpty(marker.id) && livePickups.TryGetValue(marker.id, out live)
                    && live && !string.IsNullOrEmpty(live.GetSceneName()) && marker.scene == live.GetSceneName()
                    && !string.IsNullOrEmpty(live.GetId())) marker.collected = live.GetCurrentValue();
            }
        }
        /// <summary>
        /// positioning is the drag mode entered through the move button; dragging means the pointer
        /// has grabbed the panel in that mode.
        /// </summary>
        bool positioning, dragging;
        Vector2 grabOffset;
        /// <summary>
        /// Does nothing if already in the requested state. Both opening and closing cancel
        /// positioning and any drag; opening saves the cursor state and closing restores it.
        /// </summary>
        void SetSettings(bool open)
        {
            if (settingsOpen == open) return;
            positioning = dragging = false;
            settingsOpen = open; pressedButton = null;
            if (settingsPanel) settingsPanel.gameObject.SetActive(open);
            if (open)
            {
                RefreshOptions();
                formerCursor = Cursor.visible;
                formerLock = Cursor.lockState;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                Cursor.lockState = formerLock;
                Cursor.visible = formerCursor;
            }
        }
        /// <summary>
        /// Serialized shortcut text with some key names replaced by symbols for the hint strip,
        /// e.g. LeftBracket becomes "[".
        /// </summary>
        string KeyName(ConfigEntry<KeyboardShortcut> entry)
        {
            return entry.Value.Serialize()
                .Replace("LeftBracket", "[").Replace("RightBracket", "]")
                .Replace("Equals", "=").Replace("Minus", "-")
                .Replace("Alpha0", "0").Replace("Comma", ",").Replace("Period", ".");
        }
        /// <summary>
        /// Rebuilds the hint text whenever any shortcut shown in it changes.
        /// </summary>
        void BindDisplayHints()
        {
            foreach (ConfigEntry<KeyboardShortcut> key in new[] { mapKey, trailKey, historyKey, overviewKey, settingsKey,
                overlayKey, smallerKey, largerKey, lighterKey, darkerKey, zoomInKey, zoomOutKey, resetZoomKey })
                key.SettingChanged += delegate { UpdateDisplayHints(); };
            UpdateDisplayHints();
        }
        /// <summary>
        /// compactHint is shown in mini and whole-map views, overlayHint in the overlay; the
        /// overlay hint has two lines.
        /// </summary>
        void UpdateDisplayHints()
        {
            string panels = KeyName(smallerKey) + " / " + KeyName(largerKey) + " 面板大小";
            compactHint = KeyName(settingsKey) + " 图层 / 移动    " + panels + "    "
                + KeyName(overlayKey) + " 行进叠图";
            overlayHint = panels + "    " + KeyName(lighterKey) + " / " + KeyName(darkerKey) + " 不透明度    "
                + KeyName(zoomOutKey) + " / " + KeyName(zoomInKey) + " 内容缩放    "
                + KeyName(resetZoomKey) + " 还原倍率\n"
                + KeyName(overlayKey) + " 返回    " + KeyName(overviewKey) + " 全图    "
                + KeyName(trailKey) + " 本次轨迹（金）    " + KeyName(historyKey) + " 历史轨迹（蓝）    "
                + KeyName(settingsKey) + " 图层 / 移动    " + KeyName(mapKey) + " 隐藏";
        }
        /// <summary>
        /// Anchors and pivot at the top-left, so Place offsets are measured from the parent's
        /// top-left corner.
        /// </summary>
        static RectTransform Node(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            r.anchorMin = r.anchorMax = r.pivot = TopLeft;
            return r;
        }
        // RectTransform works in pixels with a bottom-left y origin, so screen-space
        // x and y use opposite anchored-position signs.
        static void Place(RectTransform r, float x, float y, float w, float h)
        {
            r.anchoredPosition = new Vector2(x, -y); r.sizeDelta = new Vector2(w, h);
        }
        /// <summary>
        /// Images ignore raycasts by default so they never block clicks; ButtonAt and the settings
        /// panel switch it back on.
        /// </summary>
        static RawImage Picture(Transform parent, string name, Texture texture, Color tint)
        {
            RectTransform r = Node(parent, name);
            RawImage image = r.gameObject.AddComponent<RawImage>();
            image.texture = texture; image.color = tint; image.raycastTarget = false;
            return image;
        }
        Text Label(Transform parent, string value, int size)
        {
            Text text = Node(parent, "Label").gameObject.AddComponent<Text>();
            text.font = panelFont; text.text = value; text.fontSize = size;
            text.color = Color.white; text.raycastTarget = false;
            text.alignment = TextAnchor.MiddleLeft;
            text.horizontalOverflow = HorizontalWrapMode.Overflow; return text;
        }
        /// <summary>
        /// Creates a clickable box with a label and registers the button for the manual hit test in
        /// ReadSettingsPointer.
        /// </summary>
        void ButtonAt(Transform parent, string name, float x, float y, float w, float h, Action action, out Text label)
        {
            RawImage background = Picture(parent, name, Texture2D.whiteTexture, new Color(.17f, .19f, .23f));
            Place(background.rectTransform, x, y, w, h);
            background.raycastTarget = true;
            Button button = background.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            settingsButtons.Add(button);
            button.onClick.AddListener(delegate
            {
                // Desktop Mono can deliver the same left click through both its input
                // bridge and legacy EventSystem in one frame. Treat that pair as one.
                if (lastClickFrame == Time.frameCount && Application.isPlaying) return;
                lastClickFrame = Time.frameCount;
                action();
            });
            label = Label(background.transform, name, 15);
            Place(label.rectTransform, 8, 0, w - 12, h);
        }
        /// <summary>
        /// Option labels must be created in the order RefreshOptions expects: hide collected,
        /// session trail, history trail, then layerOptions in order, as CreateHUD does.
        /// </summary>
        void Option(ConfigEntry<bool> option, string name, int x, int y, int w)
        {
            Text label;
            ButtonAt(settingsPanel, name, x, y, w, 26, delegate { option.Value = !option.Value; RefreshOptions(); }, out label);
            optionLabels.Add(label);
        }
        Button pressedButton;
        /// <summary>
        /// Manual click detection: the button under the pointer on press is remembered, and its
        /// click fires on release only if the pointer is still inside that same button. RenderHUD
        /// calls this only while settings are open and not positioning.
        /// </summary>
        void ReadSettingsPointer()
        {
            if (Input.GetMouseButtonDown(0))
            {
                pressedButton = null;
                for (int i = 0; i < settingsButtons.Count; i++)
                {
                    Button button = settingsButtons[i];
                    if (!RectTransformUtility.RectangleContainsScreenPoint((RectTransform)button.transform, Input.mousePosition)) continue;
                    pressedButton = button; break;
                }
            }
            if (Input.GetMouseButtonUp(0) && pressedButton)
            {
                Button button = pressedButton; pressedButton = null;
                if (RectTransformUtility.RectangleContainsScreenPoint((RectTransform)button.transform, Input.mousePosition))
                    button.onClick.Invoke();
            }
        }
        /// <summary>
        /// Shows a filled or empty dot and highlight colour for each toggle; indexes 0 to 2 are
        /// fixed options and the rest come from layerOptions.
        /// </summary>
        void RefreshOptions()
        {
            for (int i = 0; i < optionLabels.Count; i++)
            {
                ConfigEntry<bool> option = i == 0 ? hideCollected : i == 1 ? showTrail : i == 2 ? showHistory : layerOptions[i - 3];
                Text label = optionLabels[i];
                label.text = (option.Value ? "●  " : "○  ") + (i == 0 ? "隐藏已收集物品和已完成愿望" : i == 1 ? "本次轨迹（金）" : i == 2 ? "历史轨迹（蓝）" : option.Definition.Key);
                label.color = option.Value ? ActiveColor : Color.white;
            }
        }
        static readonly Color PanelColor = new Color(.07f, .085f, .11f, .96f), ActiveColor = new Color(.98f, .82f, .53f);
        static readonly Vector2 TopLeft = new Vector2(0, 1);
        Font panelFont;
        string hoveredLabel;
        PlayerData checkedPlayer;
        float refreshAt;
        Canvas hudCanvas;
        RectTransform mapPanel, viewport, settingsPanel;
        RawImage background, playerPin;
        Texture2D playerTexture;
        Text caption, zoomCaption, help;
        RawImage panelSurface, headerStrip, helpStrip;
        float hintWidth, hintHeight;
        string compactHint, overlayHint;
        /// <summary>
        /// Builds a screen-space overlay canvas sorted at 32000 that survives scene loads. The map
        /// panel holds a header, a viewport clipped by RectMask2D, and a help strip. Inside the
        /// viewport the atlas, trail roots, marker pins and player pin are added in that order, so
        /// later ones draw on top. Both panels start hidden.
        /// </summary>
        void CreateHUD()
        {
            if (!panelFont) panelFont = Resources.GetBuiltinResource(typeof(Font), "LegacyRuntime.ttf") as Font;
            GameObject root = new GameObject("Silksong Live Map HUD", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            DontDestroyOnLoad(root);
            hudCanvas = root.GetComponent<Canvas>(); hudCanvas.renderMode = RenderMode.ScreenSpaceOverlay; hudCanvas.sortingOrder = 32000;
            panelSurface = Picture(root.transform, "地图", Texture2D.whiteTexture, PanelColor); mapPanel = panelSurface.rectTransform;
            headerStrip = Picture(mapPanel, "标题栏", Texture2D.whiteTexture, PanelColor);
            caption = Label(headerStrip.transform, "", 13);
            zoomCaption = Label(headerStrip.transform, "", 13);
            viewport = Node(mapPanel, "地图视口"); viewport.gameObject.AddComponent<RectMask2D>();
            background = Picture(viewport, "底图", atlas, Color.white);
            history.Root = Node(viewport, "历史轨迹");
            session.Root = Node(viewport, "本次轨迹");
            foreach (Marker marker in markers)
            {
                // Markers with no icon get a panel-coloured square showing the first character of
                // their group.
                RawImage pin = Picture(viewport, marker.label, marker.texture ? marker.texture : Texture2D.whiteTexture, Color.white);
                if (!marker.texture)
                {
                    pin.color = PanelColor;
                    Text letter = Label(pin.transform, marker.group.Substring(0, 1), 12);
                    Place(letter.rectTransform, 1, 0, 15, 16);
                }
                pins.Add(pin);
            }
            // The player pin comes from an embedded resource rather than the plugin folder.
            using (Stream stream = typeof(LiveMap).Assembly.GetManifestResourceStream("player-pin.png"))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                playerTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!playerTexture.LoadImage(reader.ReadBytes((int)stream.Length), true))
                    throw new InvalidDataException("Invalid player pin");
                playerTexture.wrapMode = TextureWrapMode.Clamp;
            }
            playerPin = Picture(viewport, "当前位置", playerTexture, Color.white);
            helpStrip = Picture(mapPanel, "快捷键", Texture2D.whiteTexture, PanelColor);
            help = Label(helpStrip.transform, "", 13);
            help.horizontalOverflow = HorizontalWrapMode.Wrap;
            settingsPanel = Picture(root.transform, "图层设置", Texture2D.whiteTexture, PanelColor).rectTransform;
            settingsPanel.GetComponent<RawImage>().raycastTarget = true;
            Place(Label(settingsPanel, "地图图层", 20).rectTransform, 14, 5, 230, 30);
            Text moveLabel, closeLabel;
            ButtonAt(settingsPanel, "移动地图", 208, 7, 100, 25, BeginPositioning, out moveLabel);
            ButtonAt(settingsPanel, "关闭", 324, 7, 62, 25, delegate { SetSettings(false); }, out closeLabel);
            Option(hideCollected, "隐藏已收集", 12, 43, 374);
            Option(showTrail, "本次轨迹", 12, 78, 184);
            Option(showHistory, "历史轨迹", 202, 78, 184);
            // Two columns 190 px apart and 30 px rows starting at y = 110; option 3 lands at (202,
            // 140).
            for (int i = 0; i < layerOptions.Count; i++) Option(layerOptions[i], layerOptions[i].Definition.Key, 12 + i % 2 * 190, 110 + i / 2 * 30, 184);
            RefreshOptions();
            showTrail.SettingChanged += delegate { RefreshOptions(); };
            showHistory.SettingChanged += delegate { RefreshOptions(); };
            settingsPanel.gameObject.SetActive(false);
            mapPanel.gameObject.SetActive(false);
        }
        /// <summary>
        /// Hides the settings panel but leaves settingsOpen true, so RenderHUD keeps the cursor
        /// unlocked during the drag and SetSettings(false) later restores it.
        /// </summary>
        void BeginPositioning() { positioning = true; visible.Value = true; settingsPanel.gameObject.SetActive(false); }
        /// <summary>
        /// Losing focus mid-drag cancels positioning without saving.
        /// </summary>
        void OnApplicationFocus(bool focused) { if (!focused && positioning) SetSettings(false); }
        /// <summary>
        /// Turns the saved per-mille position into a top-left corner. On a 1920×1080 screen with a
        /// 700×500 panel, range is (1196, 556), so X 1000 and Y 0 give (1208, 12), the top-right.
        /// In positioning mode a press inside the panel starts a drag, and on release the clamped
        /// position is saved and settings close.
        /// </summary>
        Vector2 PanelPosition(Vector2 size, Vector2 pointer, bool down, bool held, bool up)
        {
            Vector2 margin = new Vector2(12, 12);
            // Clamped at zero when the panel is larger than the screen, leaving it pinned at the
            // margin.
            Vector2 range = Vector2.Max(Vector2.zero, new Vector2(Screen.width, Screen.height) - size - 2 * margin);
            int view = ViewIndex;
            Vector2 saved = margin + Vector2.Scale(range, new Vector2(positionX[view].Value, positionY[view].Value)) / 1000f;
            if (!positioning) return saved;
            if (down && new Rect(saved, size).Contains(pointer)) { dragging = true; grabOffset = pointer - saved; }
            if (!dragging) return saved;
            // Dragging with the button neither held nor just released cancels without saving.
            if (!held && !up) { SetSettings(false); return saved; }
            Vector2 position = Vector2.Min(range, Vector2.Max(Vector2.zero, pointer - grabOffset - margin));
            if (up)
            {
                // A zero range keeps the old value instead of dividing by zero.
                if (range.x > 0) positionX[view].Value = Mathf.RoundToInt(1000f * position.x / range.x);
                if (range.y > 0) positionY[view].Value = Mathf.RoundToInt(1000f * position.y / range.y);
                SetSettings(false);
            }
            return margin + position;
        }
        void RenderHUD()
        {
            bool show = visible.Value && playing;
            if (mapPanel.gameObject.activeSelf != show) mapPanel.gameObject.SetActive(show);
            if (settingsOpen)
            {
                // Integer division rounds rows up: 5 layers give 3 rows and a height of 118 + 90 =
                // 208.
                float layerRows = (layerOptions.Count + 1) / 2, panelHeight = 118 + layerRows * 30;
                // Scales the 400-wide settings panel down to fit the screen, never above 1.
                float uiScale = Mathf.Min(1, Mathf.Min((Screen.width - 12) / 400f, (Screen.height - 12) / panelHeight));
                settingsPanel.localScale = Vector3.one * uiScale;
                Place(settingsPanel, (Screen.width - 400 * uiScale) / 2, (Screen.height - panelHeight * uiScale) / 2, 400, panelHeight);
                // Cursor unlock is reasserted every frame while settings are open.
                Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
                if (!positioning) ReadSettingsPointer();
            }
            if (!show) return;
            bool navigation = overlay.Value;
            // Width is a percentage of the screen, never more than the screen width minus 24.
            float width = Mathf.Min(Screen.width - 24, Screen.width * CurrentWidth.Value / 100f);
            string hint = navigation ? overlayHint : compactHint;
            // Help text is only relaid out when width or text changes; its preferred height is
            // measured after placing it at the final width.
            if (hintWidth != width || help.text != hint)
            {
                hintWidth = width; help.text = hint; help.fontSize = width < 320 ? 12 : 14;
                Place(help.rectTransform, 6, 0, width - 12, 22);
                hintHeight = Mathf.Ceil(help.preferredHeight) + 6;
                Place(help.rectTransform, 6, 0, width - 12, hintHeight);
            }
            // The whole map follows the atlas aspect ratio, other views use 0.65 of the width;
            // both are capped by a share of screen height minus the two strips.
            float mapHeight = Mathf.Min(width * (WholeWorld ? (float)atlas.height / atlas.width : .65f),
                Screen.height * (navigation ? .7f : .82f) - hintHeight - 24);
            // Pointer converted to top-down screen coordinates to match Place.
            Vector2 pointerPosition = Input.mousePosition; pointerPosition.y = Screen.height - pointerPosition.y;
            Vector2 panelCorner = PanelPosition(new Vector2(width, mapHeight + hintHeight + 24),
                pointerPosition, Input.GetMouseButtonDown(0), Input.GetMouseButton(0), Input.GetMouseButtonUp(0));
            float panelX = panelCorner.x, panelY = panelCorner.y;
            Place(mapPanel, panelX, panelY, width, mapHeight + 24 + hintHeight);
            Place(headerStrip.rectTransform, 0, 0, width, 24);
            Place(helpStrip.rectTransform, 0, mapHeight + 24, width, hintHeight);
            // The panel backing is transparent in the overlay or below full opacity, so the game
            // shows through.
            panelSurface.color = navigation || CurrentOpacity.Value < 100 ? Color.clear : PanelColor;
            background.color = new Color(1, 1, 1, CurrentOpacity.Value / 100f);
            Place(caption.rectTransform, 5, 0, width - 95, 24);
            Place(zoomCaption.rectTransform, width - 86, 0, 86, 24);
            zoomCaption.alignment = TextAnchor.MiddleRight;
            zoomCaption.text = (CurrentOpacity.Value < 100 ? CurrentOpacity.Value + "%   " : "") + Magnification.ToString("0.##") + "×";
            caption.horizontalOverflow = HorizontalWrapMode.Wrap;
            caption.text = !positioning
                ? (navigation ? "行进叠图" : WholeWorld ? "世界全图" : "小地图") + "   "
                    + (valid ? hoveredLabel ?? roomName : "当前位置暂不可用")
                : "拖动地图 · 松开保存 · Esc 取消";
            if (viewport.gameObject.activeSelf != valid) viewport.gameObject.SetActive(valid);
            if (!valid) return;
            // Atlas pixels to panel pixels. The whole map fits the atlas into the panel; other
            // views show 340 (mini) or 720 (overlay) atlas pixels across, divided by
            // magnification. A 691-wide mini map at step 0 gives scale about 2.03.
            float scale = Magnification * (WholeWorld
                ? Mathf.Min(width / atlas.width, mapHeight / atlas.height)
                : width / (navigation ? 720f : 340f));
            // When zoomed far out the viewport shrinks to the atlas's scaled size and is centred
            // in the panel.
            float visibleWidth = Mathf.Min(width, atlas.width * scale);
            float visibleHeight = Mathf.Min(mapHeight, atlas.height * scale);
            // Centres the window on the hero, clamped so it never extends past the atlas edges.
            Vector2 origin = new Vector2(Mathf.Clamp(pixel.x - visibleWidth / scale / 2, 0, atlas.width - visibleWidth / scale),
                Mathf.Clamp(pixel.y - visibleHeight / scale / 2, 0, atlas.height - visibleHeight / scale));
            Place(viewport, (width - visibleWidth) / 2, 24, visibleWidth, visibleHeight);
            Place(background.rectTransform, 0, 0, visibleWidth, visibleHeight);
            // UV y is flipped because texture coordinates start at the bottom while pixel y is
            // top-down.
            background.uvRect = new Rect(origin.x / atlas.width, 1 - (origin.y + visibleHeight / scale) / atlas.height,
                visibleWidth / scale / atlas.width, visibleHeight / scale / atlas.height);
            Vector2 mouse = Input.mousePosition;
            // Mouse converted to viewport-local, top-down coordinates for the hover test.
            mouse = new Vector2(mouse.x - panelX - (width - visibleWidth) / 2,
                Screen.height - mouse.y - panelY - 24);
            occupied.Clear();
            hoveredLabel = null;
            for (int index = 0; index < markers.Length; index++)
            {
                Marker marker = markers[index]; RawImage pin = pins[index];
                Vector2 position = (new Vector2(marker.x, marker.y) - origin) * scale;
                bool enabled = marker.layer.Value && (!hideCollected.Value || !marker.collected)
                    && position.x >= -8 && position.y >= -8 && position.x <= visibleWidth + 8 && position.y <= visibleHeight + 8;
                if (pin.gameObject.activeSelf != enabled) pin.gameObject.SetActive(enabled);
                if (!enabled) continue;
                // Pins on the same atlas pixel fan out in a three-column grid, 15 px apart: the
                // second goes 15 px right, the fourth 15 px down.
                Vector2Int cell = new Vector2Int(marker.x, marker.y);
                int duplicates; occupied.TryGetValue(cell, out duplicates); occupied[cell] = duplicates + 1;
                position += new Vector2(duplicates % 3 * 15, duplicates / 3 * 15);
                Place(pin.rectTransform, position.x - 8, position.y - 8, 16, 16);
                // The last hovered pin wins; its label reaches the caption next frame, since the
                // caption was set earlier in this method.
                if (Mathf.Abs(position.x - mouse.x) < 8 && Mathf.Abs(position.y - mouse.y) < 8) hoveredLabel = marker.label;
            }
            Vector2 playerPosition = (pixel - origin) * scale;
            // The manually drawn triangular marker has its point/tail at ~41%, 69%.
            float pinSize = Mathf.Clamp(Screen.height / 36f, 18f, 40f);
            Place(playerPin.rectTransform, playerPosition.x - .41f * pinSize,
                playerPosition.y - .69f * pinSize, .84f * pinSize, 1.04f * pinSize);
            // Trail roots were created before the pins, so pins draw above both trails.
            history.Render(showHistory.Value, origin, scale, visibleWidth, visibleHeight);
            session.Render(showTrail.Value, origin, scale, visibleWidth, visibleHeight);
        }
        // Trails are tied to the live save-slot object, stored per slot, and rendered
        // through 128x128 tile textures clipped to the visible map rectangle.
        const int TileSide = 128, TileBytes = TileSide * TileSide / 8;
        /// <summary>
        /// 32 columns and 23 rows of 128-pixel tiles cover the 4046×2893 atlas, with partial tiles
        /// at the right and bottom. TrailFormat is the header value BeginTrail checks and
        /// FlushTrail writes.
        /// </summary>
        const int MapWidth = 4046, MapHeight = 2893, TileCols = 32, TileRows = 23, TrailFormat = 0x31544D41;
        /// <summary>
        /// Lets the static Harmony prefix reach the live instance.
        /// </summary>
        static LiveMap runningMap;
        Harmony trailHooks;
        string trailPath;
        /// <summary>
        /// trailDirty means session marks are not yet saved; waitingForSlotPath means no slot path
        /// was available, and it is retried at each flush interval.
        /// </summary>
        bool trailDirty, waitingForSlotPath;
        /// <summary>
        /// Paths whose old file could not be archived; BeginTrail refuses them, so the trail stays
        /// in memory only.
        /// </summary>
        readonly HashSet<string> unavailablePaths = new HashSet<string>();
        float nextFlush;
        Vector2Int lastTrailPoint;
        static readonly FieldInfo saveDirectory = typeof(DesktopPlatform).GetField("saveDirPath", Private);
        /// <summary>
        /// One bit per pixel, 2048 bytes per tile. Dirty starts true so a new tile uploads on first
        /// render.
        /// </summary>
        class Tile
        {
            public Texture2D Texture;
            public readonly byte[] Bits = new byte[TileBytes];
            public bool Dirty = true;
        }
        sealed class TrailLayer
        {
            public readonly Dictionary<int, Tile> Tiles = new Dictionary<int, Tile>();
            public RectTransform Root;
            public Color Tint;
            /// <summary>
            /// Scratch buffer shared by every tile of this layer while unpacking bits for upload.
            /// </summary>
            readonly byte[] pixels = new byte[TileSide * TileSide];
            public Tile Get(int key)
            {
                Tile tile;
                if (!Tiles.TryGetValue(key, out tile)) Tiles.Add(key, tile = new Tile());
                return tile;
            }
            /// <summary>
            /// Returns true only when the bit was newly set. Rows are stored bottom-up to match the
            /// texture's bottom-left origin: x 130, y 5 gives tile 1, index (127 − 5) × 128 + 2 =
            /// 15618, byte 1952, bit 2.
            /// </summary>
            public bool Mark(int x, int y)
            {
                if (x < 0 || y < 0 || x >= MapWidth || y >= MapHeight) return false;
                Tile tile = Get(y / TileSide * TileCols + x / TileSide);
                int source = (127 - y % TileSide) * TileSide + x % TileSide;
                byte bit = (byte)(1 << (source & 7));
                if ((tile.Bits[source >> 3] & bit) != 0) return false;
                tile.Bits[source >> 3] |= bit;
                tile.Dirty = true;
                return true;
            }
            /// <summary>
            /// Root is placed so atlas pixel (0, 0) sits at −origin × scale and then scaled, so
            /// tiles are laid out in atlas pixels. Only dirty tiles overlapping the visible window
            /// upload; off-screen ones wait until scrolled into view.
            /// </summary>
            public void Render(bool show, Vector2 origin, float scale, float w, float h)
            {
                if (Root.gameObject.activeSelf != show) Root.gameObject.SetActive(show);
                if (!show) return;
                Place(Root, -origin.x * scale, -origin.y * scale, MapWidth, MapHeight);
                Root.localScale = new Vector3(scale, scale, 1);
                foreach (KeyValuePair<int, Tile> entry in Tiles)
                {
                    Tile tile = entry.Value;
                    if (!tile.Dirty) continue;
                    int x = entry.Key % TileCols * TileSide, y = entry.Key / TileCols * TileSide;
                    if (x + TileSide < origin.x || y + TileSide < origin.y || x > origin.x + w / scale || y > origin.y + h / scale)
                        continue;
                    if (!tile.Texture)
                    {
                        // The texture and its image child are created once per tile, on its first
                        // visible upload.
                        tile.Texture = new Texture2D(TileSide, TileSide, TextureFormat.Alpha8, false);
                        tile.Texture.wrapMode = TextureWrapMode.Clamp;
                        RawImage image = Picture(Root, "路径", tile.Texture, Tint);
                        Place(image.rectTransform, x, y, TileSide, TileSide);
                    }
                    // Unpacks each bit to an alpha of 0 or 255.
                    for (int bit = 0; bit < pixels.Length; bit++)
                        pixels[bit] = (tile.Bits[bit >> 3] & (1 << (bit & 7))) != 0 ? byte.MaxValue : byte.MinValue;
                    tile.Texture.LoadRawTextureData(pixels);
                    tile.Texture.Apply(false, false);
                    tile.Dirty = false;
                }
            }
            /// <summary>
            /// Destroys tile textures and image children; children are deactivated first because
            /// Destroy takes effect at the end of the frame.
            /// </summary>
            public void Clear()
            {
                foreach (Tile tile in Tiles.Values) if (tile.Texture) Destroy(tile.Texture);
                Tiles.Clear();
                if (!Root) return;
                for (int index = Root.childCount - 1; index >= 0; index--)
                {
                    GameObject child = Root.GetChild(index).gameObject;
                    child.SetActive(false); Destroy(child);
                }
            }
        }
        /// <summary>
        /// Null when the platform is not the desktop one or the save directory field is missing or
        /// empty; slot 2 maps to slot-2.trail in a BrabezaLiveMap folder under the save directory.
        /// </summary>
        static string SlotPath(int id)
        {
            DesktopPlatform platform = Platform.Current as DesktopPlatform;
            string saveDir = platform && saveDirectory != null ? saveDirectory.GetValue(platform) as string : null;
            return string.IsNullOrEmpty(saveDir) ? null
                : Path.Combine(saveDir, "BrabezaLiveMap", "slot-" + id + ".trail");
        }
        /// <summary>
        /// Harmony prefix for GameManager.StartNewGame, with __instance injected by Harmony. It
        /// ends the open trail, which flushes it, then renames the slot's old file so the new game
        /// starts empty.
        /// </summary>
        static void BeforeNewGame(GameManager __instance)
        {
            if (!runningMap) return;
            runningMap.EndTrail();
            string path = SlotPath(__instance.profileID);
            if (path == null) return;
            // A successful archive clears this slot's earlier unusable path, so it can be saved
            // again.
            try { ArchiveOldTrail(path); runningMap.unavailablePaths.Remove(path); }
            catch (Exception error)
            {
                // A locked old trail must never share a file with the new run.
                runningMap.unavailablePaths.Add(path);
                runningMap.Logger.LogWarning("Could not archive previous trail: " + error.Message);
            }
        }
        /// <summary>
        /// The suffix uses UTC time down to sub-millisecond precision, so repeated archives of one
        /// slot get distinct names.
        /// </summary>
        static void ArchiveOldTrail(string path)
        {
            if (File.Exists(path))
                File.Move(path, path + "." + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfffffff") + ".previous");
        }
        /// <summary>
        /// Records the static instance before patching so BeforeNewGame can reach it.
        /// </summary>
        void InitTrail()
        {
            runningMap = this;
            trailHooks = new Harmony("brabeza.silksong.livemap.history");
            trailHooks.Patch(typeof(GameManager).GetMethod("StartNewGame"),
                prefix: new HarmonyMethod(typeof(LiveMap).GetMethod("BeforeNewGame", BindingFlags.Static | BindingFlags.NonPublic)));
        }
        /// <summary>
        /// Loads a gzip stream of int32 header, int32 tile count (0–736), then key plus 2048 bytes
        /// per tile, with no trailing data. On any error history is cleared and trailPath set to
        /// null, so the unreadable file is never overwritten in this session.
        /// </summary>
        void BeginTrail(string path)
        {
            waitingForSlotPath = path == null;
            trailPath = unavailablePaths.Contains(path) ? null : path;
            breakTrail = true;
            nextFlush = Time.unscaledTime + 8f;
            if (trailPath == null || !File.Exists(path)) return;
            try
            {
                using (FileStream file = File.OpenRead(path))
                using (GZipStream gzip = new GZipStream(file,
                    CompressionMode.Decompress))
                using (BinaryReader reader = new BinaryReader(gzip))
                {
                    if (reader.ReadInt32() != TrailFormat) throw new InvalidDataException("Unknown trail format");
                    int count = reader.ReadInt32();
                    if (count < 0 || count > TileCols * TileRows) throw new InvalidDataException("Invalid tile count");
                    for (int i = 0; i < count; i++)
                    {
                        int tileKey = reader.ReadInt32();
                        // Out-of-range or repeated tile keys reject the whole file.
                        if (tileKey < 0 || tileKey >= TileCols * TileRows || history.Tiles.ContainsKey(tileKey)) throw new InvalidDataException("Invalid tile key");
                        byte[] bits = reader.ReadBytes(TileBytes);
                        if (bits.Length != TileBytes) throw new EndOfStreamException();
                        Buffer.BlockCopy(bits, 0, history.Get(tileKey).Bits, 0, TileBytes);
                    }
                    if (gzip.ReadByte() != -1) throw new InvalidDataException("Unexpected trail data");
                }
            }
            catch (Exception error)
            {
                history.Clear(); trailPath = null;
                Logger.LogWarning("Cannot load trail; keeping the original file: " + error.Message);
            }
        }
        /// <summary>
        /// Writes every tile key in either layer, ORing the two bitmaps where both exist, to a temp
        /// file that then replaces or becomes the trail file. On failure a warning is logged and
        /// trailDirty stays set, so the next flush retries.
        /// </summary>
        void FlushTrail()
        {
            if (!trailDirty || trailPath == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(trailPath));
                string temp = trailPath + ".tmp";
                HashSet<int> keys = new HashSet<int>(history.Tiles.Keys);
                keys.UnionWith(session.Tiles.Keys);
                using (FileStream file = File.Create(temp))
                using (GZipStream gzip = new GZipStream(file,
                    CompressionMode.Compress))
                using (BinaryWriter writer = new BinaryWriter(gzip))
                {
                    writer.Write(TrailFormat);
                    writer.Write(keys.Count);
                    byte[] combined = new byte[TileBytes];
                    foreach (int key in keys)
                    {
                        Tile old, add;
                        history.Tiles.TryGetValue(key, out old);
                        session.Tiles.TryGetValue(key, out add);
                        writer.Write(key);
                        if (old == null || add == null) writer.Write((old ?? add).Bits);
                        else
                        {
                            for (int j = 0; j < TileBytes; j++) combined[j] = (byte)(old.Bits[j] | add.Bits[j]);
                            writer.Write(combined);
                        }
                    }
                }
                if (File.Exists(trailPath)) File.Replace(temp, trailPath, null);
                else File.Move(temp, trailPath);
                trailDirty = false;
            }
            catch (Exception error) { Logger.LogWarning("Could not save trail: " + error.Message); }
        }
        /// <summary>
        /// Session marks are not copied into history here; the next BeginTrail reloads them from
        /// the merged file.
        /// </summary>
        void EndTrail()
        {
            FlushTrail();
            history.Clear(); session.Clear();
            trailDirty = false; trailPath = null; trailOwner = null; slot = -1;
            breakTrail = true;
        }
        /// <summary>
        /// Profile IDs below 1 count as no slot. A new PlayerData object or slot reopens the trail;
        /// every 8 s the slot path is retried if needed and the trail flushed.
        /// </summary>
        void UpdateTrailSlot(GameManager gm)
        {
            if (gm.playerData == null || gm.profileID < 1) return;
            if (trailOwner != gm.playerData || slot != gm.profileID)
            {
                EndTrail(); slot = gm.profileID; trailOwner = gm.playerData;
                BeginTrail(SlotPath(slot));
            }
            if (Time.unscaledTime >= nextFlush)
            {
                if (waitingForSlotPath) BeginTrail(SlotPath(slot));
                FlushTrail();
                nextFlush = Time.unscaledTime + 8f;
            }
        }
        /// <summary>
        /// Rounds and clamps to the atlas, then steps max(|dx|, |dy|) times from the previous
        /// point, marking the pixel, its right neighbour and the one below for a two-pixel line.
        /// From (10, 10) to (13, 10) it marks x 10–13 on rows 10 and 11, plus (14, 10).
        /// </summary>
        void RecordTrail(Vector2 position)
        {
            Vector2Int point = new Vector2Int(
                Mathf.Clamp(Mathf.RoundToInt(position.x), 0, MapWidth - 1),
                Mathf.Clamp(Mathf.RoundToInt(position.y), 0, MapHeight - 1));
            // A repeated point on an unbroken segment adds nothing.
            if (!breakTrail && point == lastTrailPoint) return;
            Vector2Int start = breakTrail ? point : lastTrailPoint;
            int steps = Math.Max(Math.Abs(point.x - start.x), Math.Abs(point.y - start.y));
            for (int i = 0; i <= steps; i++)
            {
                float along = steps == 0 ? 0 : i / (float)steps;
                int x = Mathf.RoundToInt(Mathf.Lerp(start.x, point.x, along));
                int y = Mathf.RoundToInt(Mathf.Lerp(start.y, point.y, along));
                trailDirty |= session.Mark(x, y);
                trailDirty |= session.Mark(x + 1, y);
                trailDirty |= session.Mark(x, y + 1);
            }
            lastTrailPoint = point; breakTrail = false;
        }
        /// <summary>
        /// Saves pending trail data when the game quits.
        /// </summary>
        void OnApplicationQuit() { FlushTrail(); }
        /// <summary>
        /// Deserialized from markers.json; the non-serialized fields are filled by LoadMarkers and
        /// RefreshMarkers.
        /// </summary>
        [Serializable]
        internal class Marker
        {
            public string group, label, icon, scene, id, flag, memento, memory, quest, relic;
            public int x, y;
            public bool heart;
            [NonSerialized] public bool collected;
            [NonSerialized] public FieldInfo playerFlag;
            [NonSerialized] public ConfigEntry<bool> layer;
            [NonSerialized] public Texture2D texture;
            /// <summary>
            /// A true flag or a saved pickup id returns first. After that only the first non-empty
            /// of memento, relic, heart or quest decides the result, so a marker with a memento
            /// never checks its relic. A heart counts once silkRegenMax reaches 3 or its memory
            /// scene was visited.
            /// </summary>
            public bool IsCollected(PlayerData player, SceneData data)
            {
                if (playerFlag != null && (bool)playerFlag.GetValue(player)) return true;
                if (!string.IsNullOrEmpty(id) && data.PersistentBools.GetValueOrDefault(scene, id)) return true;
                if (!string.IsNullOrEmpty(memento))
                {
                    CollectableItemsData.Data item = player.Collectables.GetData(memento);
                    return item.Amount > 0 || item.AmountWhileHidden > 0 || player.MementosDeposited.GetData(memento).IsDeposited;
                }
                if (!string.IsNullOrEmpty(relic)) return player.Relics.GetData(relic).IsCollected;
                if (heart) return player.silkRegenMax >= 3 || (!string.IsNullOrEmpty(memory) && player.scenesVisited.Contains(memory));
                return !string.IsNullOrEmpty(quest) && player.QuestCompletionData.GetData(quest).IsCompleted;
            }
        }
        /// <summary>
        /// Root object of markers.json, holding the markers array.
        /// </summary>
        [Serializable] sealed class MarkerFile { public Marker[] markers; }
    }
}
