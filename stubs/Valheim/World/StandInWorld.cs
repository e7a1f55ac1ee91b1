// Stand-in for starting a Valheim world (what the game does when a world loads) and for spawning the local player:
// Start loads a new empty scene, creates the game's managers, registers the placeholder prefabs in ZNetScene and
// ObjectDB, lets Jotunn put in the prefabs and items added through it and makes the terrain (land with its top at 32
// where z < 0, sea floor at 20 where z >= 0, water level 30); the managers' Start methods (ZoneSystem.Start among
// them) run on the next frame. Plug-ins are loaded before (as BepInEx loads them at game start) so their patches on
// Game.Awake and ZoneSystem.Start apply. SpawnPlayer creates the local player from the "Player" prefab and the camera.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

public static partial class StandInWorld
{
    public const float LandHeight = 32f, SeaFloor = 20f;
    public static int Starts { get; private set; }
    public static GameObject PrefabRoot { get; private set; }
    private static readonly Dictionary<string, GameObject> vanilla = new();

    public static void Start(string configFolder)
    {
        Paths.ConfigPath = configFolder;
        Engine.Reset();
        Starts++;
        PrefabRoot = new GameObject("_PlaceholderPrefabs");
        PrefabRoot.SetActive(false);
        vanilla.Clear();
        BuildPlaceholders();

        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        var scene = main.AddComponent<ZNetScene>();
        var db = main.AddComponent<ObjectDB>();
        foreach (GameObject prefab in vanilla.Values) Register(prefab);
        db.m_StatusEffects.Add(ColdEffect());
        db.UpdateRegisters();
        var localization = main.AddComponent<Localization>();
        foreach (var word in words) localization.AddWord(word.Key, word.Value);
        main.AddComponent<MessageHud>();
        main.AddComponent<TextInput>();
        main.AddComponent<StoreGui>();
        main.AddComponent<EnvMan>();
        main.AddComponent<ZoneSystem>();
        Jotunn.Main.WorldStarted();
        main.AddComponent<Game>();

        Ground("Terrain_Land", LandHeight, -1);
        Ground("Terrain_SeaFloor", SeaFloor, 1);
    }

    public static Player SpawnPlayer(Vector3 pos)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("Player");
        Player player = Object.Instantiate(prefab, pos, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
        Camera camera = Camera.main;
        if (!camera)
        {
            var go = new GameObject("Main Camera") { tag = "MainCamera" };
            camera = go.AddComponent<Camera>();
        }
        camera.transform.SetPositionAndRotation(player.GetEyePoint(), Quaternion.LookRotation(player.GetLookDir(), Vector3.up));
        return player;
    }

    // Puts a prefab into the running game's ZNetScene and, when it is an item, ObjectDB (by name, once).
    public static void Register(GameObject prefab)
    {
        if (!prefab) return;
        ZNetScene scene = ZNetScene.instance;
        if (scene && !scene.m_prefabs.Contains(prefab)) { scene.m_prefabs.Add(prefab); scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }
        ObjectDB db = ObjectDB.instance;
        if (db && prefab.GetComponent<ItemDrop>() && !db.m_items.Contains(prefab)) { db.m_items.RemoveAll(i => i && i.name == prefab.name); db.m_items.Add(prefab); db.UpdateRegisters(); }
    }

    private static void Ground(string name, float top, int side)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("terrain") };
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, top - 500f, side * 5000f);
        box.size = new Vector3(20000f, 1000f, 10000f);
    }
}
