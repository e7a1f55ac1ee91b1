// Stand-in for the game's own prefabs: placeholder prefabs (kept under one inactive root, so they get no Awake, no
// Update and no physics) for every name the plug-in looks up, with the components, child paths and fields it reads.
// Art is a placeholder: box meshes, plain white textures and white sprites.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public static partial class StandInWorld
{
    // prefab, English name, stack size
    private static readonly (string Prefab, string Name, int Stack)[] items =
    {
        ("Eitr", "Refined eitr", 50), ("YggdrasilWood", "Yggdrasil wood", 50), ("JuteBlue", "Blue jute", 50),
        ("FineWood", "Fine wood", 50), ("Coal", "Coal", 50), ("Bronze", "Bronze", 50), ("HardAntler", "Hard antler", 50),
        ("IronNails", "Iron nails", 100), ("GoblinTotem", "Fuling totem", 50), ("GreydwarfEye", "Greydwarf eye", 50),
        ("SurtlingCore", "Surtling core", 50), ("Grausten", "Grausten", 50), ("MoltenCore", "Molten core", 50),
        ("Iron", "Iron", 50), ("ElderBark", "Ancient bark", 50), ("BlackMetal", "Black metal", 50), ("Coins", "Coins", 999),
        ("Amber", "Amber", 20), ("Crystal", "Crystal", 50), ("TrophyBoar", "Boar trophy", 20), ("TrophyWolf", "Wolf trophy", 20),
        ("TrophyLox", "Lox trophy", 20), ("ChickenEgg", "Egg", 20), ("TrophyAsksvin", "Asksvin trophy", 20),
        ("TrophyMoose", "Moose trophy", 20), ("SaddleLox", "Lox saddle", 1), ("SaddleAsksvin", "Asksvin saddle", 1),
        ("SaddleMoose", "Moose saddle", 1),
    };
    // prefab, name, capsule radius, capsule height, health, adult (grows into) or young (is born), saddle item
    private static readonly (string Prefab, string Name, float Radius, float Height, float Health, string Young, string Adult, string Saddle)[] animals =
    {
        ("Boar", "Boar", .5f, 1f, 10, "Boar_piggy", null, null), ("Boar_piggy", "Piggy", .3f, .6f, 5, null, "Boar", null),
        ("Wolf", "Wolf", .5f, 1.2f, 80, "Wolf_cub", null, null), ("Wolf_cub", "Wolf cub", .35f, .8f, 30, null, "Wolf", null),
        ("Lox", "Lox", 1.2f, 3f, 1000, "Lox_Calf", null, "SaddleLox"), ("Lox_Calf", "Lox calf", .6f, 1.5f, 100, null, "Lox", null),
        ("Hen", "Hen", .25f, .5f, 10, "Chicken", null, null), ("Chicken", "Chick", .15f, .3f, 5, null, "Hen", null),
        ("Asksvin", "Asksvin", .8f, 2f, 200, "Asksvin_hatchling", null, "SaddleAsksvin"),
        ("Asksvin_hatchling", "Asksvin hatchling", .4f, .8f, 50, null, "Asksvin", null),
        ("Moose", "Moose", 1f, 2.5f, 300, "Moose_calf", null, "SaddleMoose"), ("Moose_calf", "Moose calf", .5f, 1.2f, 60, null, "Moose", null),
    };
    // prefab, name, health, half width, half length, container width and height
    private static readonly (string Prefab, string Name, float Health, float HalfWidth, float HalfLength, int Width, int Height)[] ships =
    {
        ("Karve", "Karve", 500, 1.5f, 5f, 2, 2), ("VikingShip", "Longship", 1000, 2.2f, 9f, 6, 3), ("VikingShip_Ashlands", "Drakkar", 3000, 3f, 12f, 6, 4),
    };
    private static readonly Dictionary<string, string> words = new()
    {
        ["npc_bogwitch"] = "Bog Witch", ["se_cold_name"] = "Cold", ["piece_sign"] = "Sign", ["piece_portal"] = "Portal",
        ["piece_portal_stone"] = "Stone portal", ["piece_cargocrate"] = "Cargo crate", ["piece_chest"] = "Chest", ["ship_karve"] = "Karve",
        ["ship_longship"] = "Longship", ["ship_drakkar"] = "Drakkar",
    };

    private static Material white;

    private static void BuildPlaceholders()
    {
        white = Mat("placeholder", Color.white);
        foreach (var i in items) MakeItem(i.Prefab, i.Name, i.Stack);
        foreach (var s in ships) MakeShip(s.Prefab, s.Name, s.Health, s.HalfWidth, s.HalfLength, s.Width, s.Height);
        foreach (var a in animals) MakeAnimal(a.Prefab, a.Name, a.Radius, a.Height, a.Health, a.Saddle);
        foreach (var a in animals)
        {
            if (a.Young != null) vanilla[a.Prefab].AddComponent<Procreation>().m_offspring = vanilla[a.Young];
            if (a.Adult != null) vanilla[a.Prefab].AddComponent<Growup>().m_grownPrefab = vanilla[a.Adult];
        }
        MakePlayer();
        MakeBogWitch();
        MakeSign();
        MakePiece("wood_pole", "Wood pole", new Vector3(.15f, 2f, .15f), 100);
        MakePiece("itemstandh", "Item stand", new Vector3(.6f, .1f, .5f), 100);
        MakePortal("portal_wood", "$piece_portal", false);
        MakePortal("portal_stone", "$piece_portal_stone", true);
        MakeSecretDoor();
        MakeEffect("vfx_spawn", "flare", "sparks");
        MakeEffect("vfx_prespawn", "glow", "embers");
        MakeSound("sfx_demister_start");
        MakeCargoCrate();
    }

    private static GameObject Prefab(string name, string layer = "Default")
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(PrefabRoot.transform, false);
        vanilla[name] = go;
        return go;
    }

    private static GameObject Child(GameObject parent, string path, Vector3 position = default)
    {
        Transform t = parent.transform;
        foreach (string part in path.Split('/'))
        {
            Transform next = t.Find(part);
            if (!next) { next = new GameObject(part) { layer = parent.layer }.transform; next.SetParent(t, false); }
            t = next;
        }
        t.localPosition = position;
        return t.gameObject;
    }

    private static Mesh BoxMesh(string name, Vector3 size, Vector3 center)
    {
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
        Vector3 e = size * .5f;
        Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        foreach (Vector3 n in normals)
        {
            Vector3 a = n.x != 0 ? Vector3.up : Vector3.right, b = Vector3.Cross(n, a);
            int start = v.Count;
            foreach (var (s, t) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
            {
                v.Add(center + Vector3.Scale(n + a * s + b * t, e));
                uv.Add(new Vector2((s + 1) / 2, (t + 1) / 2));
            }
            tri.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
        }
        var mesh = new Mesh { name = name };
        mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0);
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }

    private static Texture2D Plain(string name, int size, Color color)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
        var pixels = new Color[size * size];
        System.Array.Fill(pixels, color);
        texture.SetPixels(pixels); texture.Apply();
        return texture;
    }

    private static Material Mat(string name, Color color)
    {
        var material = new Material(Shader.Find("Standard")) { name = name };
        material.SetColor("_Color", color);
        material.SetTexture("_MainTex", Plain(name, 4, Color.white));
        return material;
    }

    private static Sprite Icon(string name) => Sprite.Create(Plain(name + "_icon", 64, Color.white), new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));

    private static MeshRenderer Show(GameObject go, Vector3 size, Vector3 center, Material material = null)
    {
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(go.name, size, center);
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material ?? white;
        return renderer;
    }

    private static BoxCollider Solid(GameObject go, Vector3 size, Vector3 center, string layer, bool trigger = false)
    {
        go.layer = LayerMask.NameToLayer(layer);
        var box = go.AddComponent<BoxCollider>();
        box.size = size; box.center = center; box.isTrigger = trigger;
        return box;
    }

    private static ZNetView Net(GameObject go, bool persistent = true)
    {
        var view = go.AddComponent<ZNetView>();
        view.m_persistent = persistent;
        return view;
    }

    private static void MakeItem(string prefab, string name, int stack)
    {
        GameObject go = Prefab(prefab, "item");
        Net(go);
        go.AddComponent<Rigidbody>();
        Solid(go, new Vector3(.3f, .3f, .3f), new Vector3(0, .15f, 0), "item");
        string word = "item_" + prefab.ToLowerInvariant();
        words[word] = name;
        var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$" + word;
        shared.m_description = "$" + word + "_description";
        shared.m_icons = new[] { Icon(prefab) };
        shared.m_maxStackSize = stack;
        shared.m_itemType = prefab.StartsWith("Trophy") || prefab == "ChickenEgg" ? ItemDrop.ItemData.ItemType.Trophy : ItemDrop.ItemData.ItemType.Material;
        Show(Child(go, "attach/model"), new Vector3(.3f, .3f, .3f), new Vector3(0, .15f, 0), Mat(prefab, Color.white));
    }

    private static void MakeShip(string prefab, string name, float health, float w, float l, int width, int height)
    {
        GameObject go = Prefab(prefab, "vehicle");
        Net(go);
        var body = go.AddComponent<Rigidbody>();
        var ship = go.AddComponent<Ship>();
        ship.m_body = body;
        ship.m_ashlandsReady = prefab == "VikingShip_Ashlands";
        var wear = go.AddComponent<WearNTear>();
        wear.m_health = health;
        wear.m_ashDamageResist = ship.m_ashlandsReady;
        var piece = go.AddComponent<Piece>();
        piece.m_icon = Icon(prefab);
        // Hull body up to the deck (top at local y 1) and two side rails up to 2.2 (the water line is at 0); layer vehicle.
        Solid(Child(go, "ship/colliders/hull"), new Vector3(2 * w, 2f, 2 * l), Vector3.zero, "vehicle");
        Solid(Child(go, "ship/colliders/side_left"), new Vector3(.2f, 1.2f, 2 * l), new Vector3(.1f - w, 1.6f, 0), "vehicle");
        Solid(Child(go, "ship/colliders/side_right"), new Vector3(.2f, 1.2f, 2 * l), new Vector3(w - .1f, 1.6f, 0), "vehicle");
        Solid(Child(go, "ship/colliders/mast"), new Vector3(.3f, 8f, .3f), new Vector3(0, 5f, 0), "vehicle");
        ship.m_floatCollider = Solid(Child(go, "FloatCollider"), new Vector3(2 * w, 1f, 2 * l), Vector3.zero, "vehicle", true);
        var wood = Mat(prefab + "_wood", new Color(.55f, .4f, .25f));
        Show(Child(go, "ship/visual_new/hull"), new Vector3(2 * w, 3.2f, 2 * l), new Vector3(0, .6f, 0), wood);
        Show(Child(go, "ship/mast/mast"), new Vector3(.3f, 8f, .3f), new Vector3(0, 5f, 0), wood);
        Show(Child(go, "ship/sail/karve_sail/karve_sail"), new Vector3(2.5f * w, 4f, .1f), new Vector3(0, 6f, .3f), Mat(prefab + "_sail", Color.white));
        // The helm at the stern: its collider takes `use`, the attach point is where the steering player stands.
        GameObject helm = Child(go, "ship/controls", new Vector3(0, 1f, 1.5f - l));
        Solid(helm, new Vector3(.6f, 1f, .6f), new Vector3(0, .5f, .6f), "piece");
        var controls = helm.AddComponent<ShipControlls>();
        controls.m_ship = ship;
        controls.m_attachPoint = Child(helm, "attachpoint").transform;
        ship.m_shipControlls = controls;
        GameObject chest = Child(go, "ship/piece_chest", new Vector3(0, 1f, 4f - l));
        Show(chest, new Vector3(1f, .7f, .6f), new Vector3(0, .35f, 0), wood);
        Solid(chest, new Vector3(1f, .7f, .6f), new Vector3(0, .35f, 0), "piece");
        var container = chest.AddComponent<Container>();
        container.m_name = "$piece_chest";
        container.m_width = width; container.m_height = height;
        container.m_rootObjectOverride = go.GetComponent<ZNetView>();
        container.m_destroyedLootPrefab = vanilla.TryGetValue("CargoCrate", out GameObject crate) ? crate : MakeCargoCrate();
    }

    private static GameObject MakeCargoCrate()
    {
        if (vanilla.TryGetValue("CargoCrate", out GameObject found)) return found;
        GameObject go = Prefab("CargoCrate", "piece");
        Net(go);
        go.AddComponent<Rigidbody>();
        Solid(go, new Vector3(.8f, .6f, .8f), new Vector3(0, .3f, 0), "piece");
        Show(Child(go, "model"), new Vector3(.8f, .6f, .8f), new Vector3(0, .3f, 0));
        var container = go.AddComponent<Container>();
        container.m_name = "$piece_cargocrate";
        container.m_width = 4; container.m_height = 2;
        return go;
    }

    private static void MakeAnimal(string prefab, string name, float radius, float height, float health, string saddleItem)
    {
        GameObject go = Prefab(prefab, "character");
        Net(go);
        go.AddComponent<Rigidbody>();
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = radius; capsule.height = height; capsule.center = new Vector3(0, height / 2, 0);
        var character = go.AddComponent<Character>();
        character.m_name = name; character.m_health = health;
        character.m_eye = Child(go, "EyePos", new Vector3(0, height * .8f, radius)).transform;
        var skin = Child(go, "Visual/body").AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = BoxMesh(prefab, new Vector3(radius * 2, height, radius * 2), new Vector3(0, height / 2, 0));
        var material = Mat(prefab + "_skin", new Color(.6f, .5f, .4f));
        material.SetFloat("_Hue", 0f); material.SetFloat("_Saturation", 0f); material.SetFloat("_Value", 0f);
        skin.sharedMaterial = material;
        go.AddComponent<MonsterAI>();
        var tame = go.AddComponent<Tameable>();
        if (saddleItem == null) return;
        GameObject seat = Child(go, "saddle", new Vector3(0, height * .8f, 0));
        var saddle = seat.AddComponent<Sadle>();
        saddle.m_tameable = tame;
        saddle.m_attachPoint = Child(seat, "attach", new Vector3(0, .3f, 0)).transform;
        tame.m_saddle = saddle;
        tame.m_saddleItem = vanilla[saddleItem].GetComponent<ItemDrop>();
    }

    private static void MakePlayer()
    {
        GameObject go = Prefab("Player", "character");
        Net(go, false);
        go.AddComponent<Rigidbody>();
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = .4f; capsule.height = 1.8f; capsule.center = new Vector3(0, .9f, 0);
        go.AddComponent<ZSyncAnimation>();
        var player = go.AddComponent<Player>();
        player.m_name = "Player"; player.m_health = 25f;
        player.m_eye = Child(go, "EyePos", new Vector3(0, 1.7f, 0)).transform;
    }

    private static void MakeBogWitch()
    {
        GameObject go = Prefab("BogWitch", "character");
        Net(go);
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = .5f; capsule.height = 2f; capsule.center = new Vector3(0, 1f, 0);
        var trader = go.AddComponent<Trader>();
        trader.m_name = "$npc_bogwitch";
        foreach (var (ware, price) in new[] { ("JuteBlue", 50), ("Eitr", 120) })
            trader.m_items.Add(new Trader.TradeItem { m_prefab = vanilla[ware].GetComponent<ItemDrop>(), m_stack = 1, m_price = price });
    }

    private static void MakeSign()
    {
        GameObject go = Prefab("sign", "piece");
        Net(go);
        go.AddComponent<Piece>();
        go.AddComponent<WearNTear>().m_health = 100;
        GameObject board = Child(go, "New/sign");
        Show(board, new Vector3(1.2f, .6f, .05f), new Vector3(0, 1f, 0), Mat("sign_wood", new Color(.55f, .4f, .25f)));
        Solid(board, new Vector3(1.2f, .6f, .05f), new Vector3(0, 1f, 0), "piece");
        var text = Child(go, "New/Text", new Vector3(0, 1f, -.03f)).AddComponent<TextMeshPro>();
        text.font = new TMP_FontAsset { name = "Valheim-Norse" };
    }

    private static void MakePiece(string prefab, string name, Vector3 size, float health)
    {
        GameObject go = Prefab(prefab, "piece");
        Net(go);
        go.AddComponent<Piece>();
        go.AddComponent<WearNTear>().m_health = health;
        GameObject model = Child(go, "model");
        Show(model, size, new Vector3(0, size.y / 2, 0), Mat(prefab, new Color(.55f, .4f, .25f)));
        Solid(model, size, new Vector3(0, size.y / 2, 0), "piece");
    }

    private static void MakePortal(string prefab, string name, bool stone)
    {
        GameObject go = Prefab(prefab, "piece");
        Net(go);
        go.AddComponent<Piece>();
        go.AddComponent<WearNTear>().m_health = stone ? 1000 : 400;
        GameObject model = Child(go, "model");
        var arch = Show(model, new Vector3(2.2f, 3f, .5f), new Vector3(0, 1.5f, 0), Mat(prefab, stone ? Color.gray : new Color(.55f, .4f, .25f)));
        Solid(model, new Vector3(2.2f, 3f, .5f), new Vector3(0, 1.5f, 0), "piece");
        GameObject found = Child(go, "TargetFound");
        found.SetActive(false);
        var portal = go.AddComponent<TeleportWorld>();
        portal.m_model = arch;
        portal.m_target_found = found;
        portal.m_proximityRoot = Child(go, "proximity", new Vector3(0, 1.5f, 0)).transform;
        portal.m_allowAllItems = stone;
        Solid(Child(go, "TELEPORT"), new Vector3(1.8f, 2.6f, 1f), new Vector3(0, 1.3f, 0), "effect", true);
    }

    private static void MakeSecretDoor()
    {
        GameObject go = Prefab("dvergrtown_secretdoor", "piece");
        Net(go);
        const int size = 64;
        var rune = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "secretdoor_rune_emission" };
        var pixels = new Color[size * size];
        System.Array.Fill(pixels, Color.black);
        // A light rune on black, away from the borders: a stave with two branches.
        for (int y = 12; y < 52; y++)
            foreach (int x in new[] { 32, 32 + (y - 32), 32 - (y - 32) })
                if (x == 32 || y > 32) for (int dx = -1; dx <= 1; dx++) pixels[y * size + x + dx] = new Color(.9f, .8f, .6f, 1f);
        rune.SetPixels(pixels); rune.Apply();
        var material = Mat("secretdoor", Color.gray);
        material.SetTexture("_EmissionMap", rune);
        Show(Child(go, "secretdoor/hgih"), new Vector3(2f, 3f, .2f), new Vector3(0, 1.5f, 0), material);
    }

    private static void MakeEffect(string prefab, params string[] systems)
    {
        GameObject go = Prefab(prefab);
        foreach (string system in systems) Child(go, system, new Vector3(0, .5f, 0)).AddComponent<ParticleSystem>();
    }

    private static void MakeSound(string prefab)
    {
        GameObject go = Prefab(prefab);
        var source = go.AddComponent<AudioSource>();
        source.clip = AudioClip.Create(prefab, 22050, 1, 22050, false);
        source.outputAudioMixerGroup = new UnityEngine.Audio.AudioMixerGroup { name = "SFX" };
        go.AddComponent<TimedDestruction>().m_timeout = 2f;
    }

    private static StatusEffect ColdEffect() => new StatusEffect { name = "Cold", m_icon = Icon("Cold") };
}

// Stand-in for the game's TimedDestruction: removes a spawned effect object after m_timeout seconds.
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    private void Start() => Destroy(gameObject, m_timeout);
}
