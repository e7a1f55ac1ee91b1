// Stand-in for the OdinHorse plug-in (Raelaziel.OdinHorse 1.9.1): its coat palette (horseMaterials), its horse and
// foal (rae_OdinHorse with saddle and saddlebags, rae_Offspring_Normal) added through Jotunn, attaching a cart to a
// horse (AttachCartTo), and the console command "horse armor|wait|coat N|bags [ITEM N|take]|cart" that works the
// nearest horse as the player would.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace OdinHorse
{
    [BepInPlugin("Raelaziel.OdinHorse", "OdinHorse", "1.9.1")]
    [BepInDependency("com.jotunn.jotunn")]
    public class OdinHorse : BaseUnityPlugin
    {
        public static List<Material> horseMaterials = new List<Material>();

        private void Awake()
        {
            if (horseMaterials.Count == 0)
                foreach ((string coat, Color color) in new[] { ("brown", new Color(0.45f, 0.3f, 0.2f)), ("black", Color.black), ("white", Color.white), ("grey", new Color(0.5f, 0.5f, 0.5f)) })
                    horseMaterials.Add(new Material(Shader.Find("Custom/Creature")) { name = "rae_horse_" + coat, color = color });
            PrefabManager.OnVanillaPrefabsAvailable += AddHorses;
            new Terminal.ConsoleCommand("horse", "Work the nearest horse: horse armor|wait|coat N|bags [ITEM N|take]|cart", args => Logger.LogInfo(Command(args.Args)));
        }

        private static void AddHorses()
        {
            ModAnimals.Add("rae_OdinHorse", "Lox", "rae_OdinHorse_Trophy", "Horse", prefab =>
            {
                GameObject bags = new GameObject("SaddlebagContainer"); bags.transform.SetParent(prefab.transform, false);
                Container container = bags.AddComponent<Container>(); container.m_name = "Saddlebags"; container.m_width = 4; container.m_height = 2;
                Setup(prefab);
            });
            ModAnimals.Add("rae_Offspring_Normal", "Lox_Calf", "rae_OdinHorse_Trophy", "Foal", Setup);
            ModAnimals.Link("rae_OdinHorse", "rae_Offspring_Normal");
        }

        private static void Setup(GameObject prefab)
        {
            new GameObject("HorseArmor").transform.SetParent(prefab.transform, false);
            if (!prefab.GetComponent<Rigidbody>()) prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<Horse>();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool AttachCartTo(Character horse, Rigidbody cart)
        {
            Rigidbody body = horse ? horse.GetComponent<Rigidbody>() : null;
            if (!body || !cart) return false;
            (cart.GetComponent<Joint>() ?? cart.gameObject.AddComponent<Joint>()).connectedBody = body;
            return true;
        }

        private static string Command(string[] args)
        {
            Player player = Player.m_localPlayer;
            Horse horse = player ? Object.FindObjectsByType<Horse>(FindObjectsSortMode.None).Where(h => Vector3.Distance(h.transform.position, player.transform.position) < 10f)
                .OrderBy(h => Vector3.Distance(h.transform.position, player.transform.position)).FirstOrDefault() : null;
            if (!horse || args.Length < 2) return "No horse nearby.";
            Tameable tameable = horse.GetComponent<Tameable>(); ZNetView view = horse.GetComponent<ZNetView>();
            switch (args[1])
            {
                case "armor": view.InvokeRPC("rae_AddArmor"); return "Armor: " + view.GetZDO().GetBool("HaveArmor");
                case "wait": view.InvokeRPC("rae_ToggleWait"); return "Waiting: " + view.GetZDO().GetBool("IsWaiting");
                case "coat" when args.Length > 2 && int.TryParse(args[2], out int coat): view.GetZDO().Set("HorseMaterial", coat); return "Coat: " + coat;
                case "cart":
                    GameObject cart = new GameObject("Cart"); cart.transform.position = horse.transform.position - horse.transform.forward * 3f;
                    return AttachCartTo(horse.GetComponent<Character>(), cart.AddComponent<Rigidbody>()) ? "Cart attached." : "Cart refused.";
                case "bags":
                    if (!HorseSaddlebags.Open(tameable, player)) return "Saddlebags refused.";
                    ItemDrop.ItemData item = args.Length > 2 ? player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == args[2]) : null;
                    if (args.Length > 2 && args[2] == "take") HorseSaddlebags.TakeAll(tameable, player);
                    else if (item != null) HorseSaddlebags.Store(tameable, player, item, args.Length > 3 && int.TryParse(args[3], out int n) ? n : 1);
                    string held = string.Join(", ", horse.GetComponentInChildren<Container>(true).GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack));
                    HorseSaddlebags.Close(tameable);
                    return "Saddlebags: " + (held.Length == 0 ? "empty" : held);
            }
            return "Unknown horse command.";
        }
    }
}
