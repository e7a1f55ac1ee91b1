// An example addon: a small BepInEx plug-in built on PortableShips' public ShipAddonAPI (the host loads it when
// `ExampleAddon` is named on its command line). A player aims at a ship and runs `console exampleaddon_crest NAME`: the
// ship gets a crest of its own (a ZDO string) that travels with it through packing and deployment, and ships that carry
// a crest have 250 more hull points. Ships without a crest keep their vanilla numbers.
using System;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace PortableShips.Example
{
    [BepInPlugin(Id, "ExampleAddon", "1.0.0")]
    [BepInDependency(PortableShipsPlugin.Id)]
    public sealed class ExampleAddon : BaseUnityPlugin
    {
        public const string Id = "portable.ships.exampleaddon", CrestKey = "ExampleAddon.Crest";
        public const float HullBonus = 250f;

        private void Awake()
        {
            ShipAddonAPI.Register(Id, Capture, Validate, Restore, Verify,
                health: (zdo, max) => Crest(zdo).Length > 0 ? max + HullBonus : max,
                cast: (zdo, seconds) => seconds, itemCast: (item, seconds) => seconds,
                horn: (zdo, seconds) => seconds, hornUsed: zdo => { });
            new Terminal.ConsoleCommand("exampleaddon_crest", "Aim at a ship: give it a crest that travels with it (+250 hull).",
                args => SetCrest(string.Join(" ", args.Args.Skip(1))));
        }

        private static string Crest(ZDO zdo) => zdo.GetString(CrestKey, "");

        // Packing: the crest goes into the item's custom data (the ship's requirement of this addon is copied by the API).
        private static void Capture(Ship ship, ItemDrop.ItemData item)
        {
            string crest = Crest(ship.GetComponent<ZNetView>().GetZDO());
            if (crest.Length > 0) item.m_customData[CrestKey] = crest;
        }

        private static void Validate(ItemDrop.ItemData item)
        {
            if (item.m_customData.TryGetValue(CrestKey, out string crest) && (crest.Length == 0 || crest.Length > 32))
                throw new InvalidOperationException("The example crest on this item is invalid.");
        }

        // Deploying: written into the new ship's ZDO before the ship exists, then checked once it has settled.
        private static void Restore(ZDO zdo, ItemDrop.ItemData item)
        {
            if (item.m_customData.TryGetValue(CrestKey, out string crest)) zdo.Set(CrestKey, crest);
        }

        private static void Verify(Ship ship, ItemDrop.ItemData item)
        {
            item.m_customData.TryGetValue(CrestKey, out string crest);
            if (Crest(ship.GetComponent<ZNetView>().GetZDO()) != (crest ?? ""))
                throw new InvalidOperationException("The example crest did not restore.");
        }

        private static void SetCrest(string crest)
        {
            Player player = Player.m_localPlayer;
            if (!player) return;
            Camera camera = Camera.main;
            Ray ray = camera.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f));
            Ship ship = Physics.RaycastAll(ray, 10f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance)
                .Select(h => h.collider.GetComponentInParent<Ship>()).FirstOrDefault(s => s);
            if (!ship) { player.Message(MessageHud.MessageType.Center, "Aim at a ship within 10 m."); return; }
            if (crest.Length == 0 || crest.Length > 32) { player.Message(MessageHud.MessageType.Center, "Give a crest of 1 to 32 characters."); return; }
            ZDO zdo = ship.GetComponent<ZNetView>().GetZDO();
            zdo.Set(CrestKey, crest);
            // The ship now requires this addon: packed items carry the requirement, and the hull maximum includes the bonus.
            string required = zdo.GetString(ShipAddonAPI.RequiredKey, "");
            if (!required.Split(';').Contains(Id)) zdo.Set(ShipAddonAPI.RequiredKey, required.Length == 0 ? Id : required + ";" + Id);
            player.Message(MessageHud.MessageType.Center, "Crest " + crest + " set. Hull +" + HullBonus + ".");
        }
    }
}
