/*
 * Places a packed animal item back into the world as a tamed, networked creature. Deploy validates
 * the item, the target ground, free space and ward access; in validate-only mode it stops there
 * and returns the root position. Otherwise it journals an intent, marks the item as deploying,
 * creates and fills a ZDO, instantiates the prefab bound to it, and starts Complete. Complete
 * waits for physics, verifies the restored state, and only then removes the item and journals the
 * commit. Busy stays set from the spawn until Complete ends or the spawn fails.
 */
using System;
using System.Collections;
using UnityEngine;

namespace PortableShips
{
    internal static class AnimalDeploymentService
    {
        internal static Vector3 Deploy(Player player, Inventory source, ItemDrop.ItemData item, bool validateOnly = false)
        {
            Inventory inventory = player.GetInventory();
            // A null source skips the source match; in every case the item must sit in the
            // player's own inventory.
            InputAndFeedback.Require((source == null || source == inventory) && inventory.ContainsItem(item), "Move the packed animal to your own hotbar first.");
            AnimalType type = AnimalIdentification.FromItem(item);
            PackedAnimalState state = PackedAnimalItem.Validate(item, type);
            GameObject prefab = AnimalIdentification.Resolve(type);
            AnimalSnapshot.Preflight(state, prefab);
            // The static init-ZDO slot must be free, since the spawn below claims it for its
            // Instantiate call.
            InputAndFeedback.Require(!ZNetView.m_useInitZDO && ZNetView.m_initZDO == null, "Another network spawn is initializing. Try again.");
            Camera camera = Utils.GetMainCamera(); InputAndFeedback.Require(camera, "Game camera unavailable.");
            Ray ray = camera.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f));
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "character", "character_net", "character_noenv", "item");
            // The aim ray starts at screen center and reaches 60 units. A normal y of at least .6
            // allows slopes up to about 53 degrees.
            InputAndFeedback.Require(InputAndFeedback.AimHit(ray, 60, mask, player, out RaycastHit hit) &&
                Vector3.Distance(player.transform.position, hit.point) <= PortableShipsPlugin.Instance.DeployDistance.Value && hit.normal.y >= .6f,
                "Aim at nearby, reasonably level ground or a clear ship deck.");
            // Characters—never merely their colliders—are the ownership boundary: tracks and narrow limb/head shapes
            // can all belong to the animal being shrunk or some other creature already occupying the target.
            InputAndFeedback.Require(!hit.collider.GetComponentInParent<Character>() && !hit.collider.GetComponentInParent<ItemDrop>(),
                "Aim at solid ground, not an animal or dropped item.");
            // Characters may expose kinematic feet; ships expose a rigidbody and provide their own deck reference.
            Rigidbody hitBody = hit.collider.attachedRigidbody;
            // Non-kinematic bodies are refused unless they belong to a ship.
            InputAndFeedback.Require(!hitBody || hitBody.isKinematic || hit.collider.GetComponentInParent<Ship>(),
                "Aim at stable ground or a ship deck.");
            float liquid = Floating.GetLiquidLevel(hit.point, 0, LiquidType.Water);
            // Levels below -9999 skip the water test; otherwise the ground must sit at least .05
            // above the water surface.
            InputAndFeedback.Require(liquid < -9999 || hit.point.y >= liquid + .05f, "Choose dry ground or a deck above the water.");
            Vector3 flatLook = Vector3.ProjectOnPlane(player.GetLookDir(), Vector3.up);
            // Looking straight up or down leaves almost no horizontal component, so the player's
            // own rotation is used instead.
            Quaternion rotation = flatLook.sqrMagnitude > .001f ? Quaternion.LookRotation(flatLook.normalized, Vector3.up) : player.transform.rotation;
            CapsuleCollider capsule = prefab.GetComponent<CapsuleCollider>();
            Vector3 localScale = new(state.ScaleX, state.ScaleY, state.ScaleZ);
            InputAndFeedback.Require(AnimalCapsuleShape.TryCreate(capsule.radius, capsule.height, capsule.direction, capsule.center.y,
                state.ScaleX, state.ScaleY, state.ScaleZ, out AnimalCapsuleShape shape), "Animal collision shape is unsupported; packed item unchanged.");
            float radius = shape.Radius, effectiveHalf = shape.HalfSegment;
            Vector3 axis = rotation * (capsule.direction == 0 ? Vector3.right : capsule.direction == 1 ? Vector3.up : Vector3.forward);
            Vector3 localCenter = Vector3.Scale(capsule.center, localScale);
            Vector3 rootPosition = hit.point + Vector3.up * shape.RootHeight;
            Vector3 center = rootPosition + rotation * localCenter;
            // The clearance capsule is shrunk by 2 percent, so a .5 radius tests as .49, and
            // triggers are ignored.
            InputAndFeedback.Require(!Physics.CheckCapsule(center - axis * effectiveHalf, center + axis * effectiveHalf, radius * .98f, mask, QueryTriggerInteraction.Ignore),
                "Not enough space for this animal. Aim at a clear area.");
            InputAndFeedback.Require(PrivateArea.CheckAccess(rootPosition, radius, true, false), "A ward prevents releasing the animal here.");
            // Nothing has been changed when validation ends here.
            if (validateOnly) return rootPosition;

            string transaction = TransactionJournal.NewId();
            // The item's earlier transaction id is recorded as prior before it is overwritten
            // below.
            TransactionJournal.Write(transaction, "animal-deploy-intent", $"player={player.GetPlayerID()} animal={type.Prefab} identity={state.Identity} position={rootPosition} prior={item.m_customData["PortableShips.AnimalTransaction"]}");
            item.m_customData["PortableShips.AnimalState"] = "deploying";
            item.m_customData["PortableShips.AnimalTransaction"] = transaction;
            PortableShipsPlugin.Instance.Busy = true;
            try
            {
                inventory.m_onChanged?.Invoke();
                ZDO zdo = ZDOMan.instance.CreateNewZDO(rootPosition, type.Prefab.GetStableHashCode());
                zdo.SetPrefab(type.Prefab.GetStableHashCode()); zdo.SetRotation(rotation);
                ZNetView template = prefab.GetComponent<ZNetView>(); zdo.Persistent = true; zdo.SetType(template.m_type); zdo.SetDistant(template.m_distant);
                zdo.Set("PortableShips.Transaction", "animal-deploy:" + transaction);
                AnimalSnapshot.Restore(zdo, state, prefab);
                // Setting the init ZDO makes the instantiated ZNetView adopt this prepared ZDO.
                // The finally resets both statics even if Instantiate fails, which the free-slot
                // check at the top of Deploy relies on.
                ZNetView.m_useInitZDO = true; ZNetView.m_initZDO = zdo;
                GameObject instance;
                try { instance = UnityEngine.Object.Instantiate(prefab, rootPosition, rotation); }
                finally { ZNetView.m_useInitZDO = false; ZNetView.m_initZDO = null; }
                ZNetView view = instance.GetComponent<ZNetView>();
                Character character = instance.GetComponent<Character>();
                // The spawn continues only when the new view is valid, locally owned, bound to the
                // prepared ZDO and carries a Character.
                InputAndFeedback.Require(view && view.IsValid() && view.IsOwner() && view.GetZDO() == zdo && character, "Animal spawn could not be verified. Keep the pending item and check the journal.");
                character.SetLevel(state.Level);
                // On a moving body such as a ship deck, the animal starts with that body's
                // velocity at its root point.
                if (hitBody) instance.GetComponent<Rigidbody>().linearVelocity = hitBody.GetPointVelocity(rootPosition);
                zdo.Set(ZDOVars.s_maxHealth, state.MaxHealth); zdo.Set(ZDOVars.s_health, state.Health);
                MonsterAI ai = character.GetComponent<MonsterAI>(); if (ai) { ai.MakeTame(); ai.SetDespawnInDay(false); ai.SetEventCreature(false); }
                TransactionJournal.Write(transaction, "animal-created", zdo.m_uid.ToString());
                PortableShipsPlugin.Instance.StartCoroutine(Complete(player, inventory, item, character, view, state, transaction));
            }
            catch { PortableShipsPlugin.Instance.Busy = false;
                // After Busy is cleared and the error is logged, the exception is rethrown. The
                // item keeps its deploying state and transaction id for journal-based recovery.
                PortableShipsPlugin.Instance.Error($"Animal deployment {transaction} interrupted. Keep pending item/animal lock; inspect the journal before recovery."); throw; }
            return rootPosition;
        }
        private static IEnumerator Complete(Player player, Inventory inventory, ItemDrop.ItemData item, Character actor, ZNetView view, PackedAnimalState state, string transaction)
        {
            // Allow Terrain/Floating/wake services to observe the restored physics state.
            // The transaction deliberately remains open during verification; only the final consume ends it.
            yield return null; yield return new WaitForFixedUpdate(); yield return null;
            try
            {
                // If any of these is gone after the waits, such as the player leaving or ownership
                // moving, the release stops before the item is consumed.
                InputAndFeedback.Require(player && Player.m_localPlayer == player && ZNetScene.instance && actor && view && view.IsValid() && view.IsOwner(),
                    "Animal release interrupted. Keep the pending item and check the journal.");
                AnimalSnapshot.Verify(actor, state);
                // Consume only after validation. Validation failure instead leaves the durable item intact.
                InputAndFeedback.Require(inventory.ContainsItem(item) && inventory.RemoveItem(item),
                    "Could not consume the reserved animal item. Consult the journal before recovery.");
                // Clearing the ZDO transaction tag and writing the commit mark the deployment as
                // finished.
                view.GetZDO().Set("PortableShips.Transaction", ""); TransactionJournal.Write(transaction, "animal-deploy-commit", view.GetZDO().m_uid.ToString());
                InputAndFeedback.Say("Animal released, still tamed.");
            }
            catch (Exception ex) { PortableShipsPlugin.Instance.Error($"Animal release {transaction}: {ex}"); InputAndFeedback.Say(ex.Message); }
            finally { PortableShipsPlugin.Instance.Busy = false; }
        }
    }
}
