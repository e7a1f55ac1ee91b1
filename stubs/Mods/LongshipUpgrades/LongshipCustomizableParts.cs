// Stand-in for Longship Upgrades' LongshipCustomizableParts: the component on a Longship that holds the ZDO keys of
// its upgrade flags and styles, builds the part objects (a LongshipPartController each, turrets, trophy stand, map
// table) and shows them, the mast, the styles, the enlarged storage and the upgraded hull as the ship's ZDO says.
using System.Linq;
using UnityEngine;

namespace LongshipUpgrades
{
    public class LongshipCustomizableParts : MonoBehaviour
    {
        public static readonly int s_mastUpgraded = "MastUpgraded".GetStableHashCode(), s_mastRemoved = "MastRemoved".GetStableHashCode(),
            s_lanternUpgraded = "LanternUpgraded".GetStableHashCode(), s_lanternDisabled = "LanternDisabled".GetStableHashCode(),
            s_tentUpgraded = "TentUpgraded".GetStableHashCode(), s_tentDisabled = "TentDisabled".GetStableHashCode(),
            s_lightDisabled = "LightDisabled".GetStableHashCode(), s_wispUpgraded = "WispUpgraded".GetStableHashCode(),
            s_wispRemoved = "WispRemoved".GetStableHashCode(), s_mapTableUpgraded = "MapTableUpgraded".GetStableHashCode(),
            s_mapDataCompressed = "MapDataCompressed".GetStableHashCode(), s_containerUpgradedLvl1 = "ContainerUpgradedLvl1".GetStableHashCode(),
            s_containerUpgradedLvl2 = "ContainerUpgradedLvl2".GetStableHashCode(), s_healthUpgraded = "HealthUpgraded".GetStableHashCode(),
            s_ashlandsUpgraded = "AshlandsUpgraded".GetStableHashCode(), s_turretsUpgraded = "TurretsUpgraded".GetStableHashCode(),
            s_turretsDisabled = "TurretsDisabled".GetStableHashCode(), s_headStyle = "HeadStyle".GetStableHashCode(),
            s_shieldsStyle = "ShieldsStyle".GetStableHashCode(), s_tentStyle = "TentStyle".GetStableHashCode(), s_sailStyle = "SailStyle".GetStableHashCode();
        private static readonly int[] keys = { s_mastUpgraded, s_mastRemoved, s_lanternUpgraded, s_lanternDisabled, s_tentUpgraded, s_tentDisabled,
            s_wispUpgraded, s_wispRemoved, s_mapTableUpgraded, s_containerUpgradedLvl1, s_containerUpgradedLvl2, s_healthUpgraded, s_ashlandsUpgraded,
            s_turretsUpgraded, s_turretsDisabled, s_headStyle, s_shieldsStyle, s_tentStyle, s_sailStyle };
        private ZNetView view; private WearNTear wear; private Container storage; private Vector2i baseSize; private string applied;

        private void Awake()
        {
            view = GetComponent<ZNetView>(); wear = GetComponent<WearNTear>(); storage = GetComponentInChildren<Container>(true);
            if (storage) baseSize = new Vector2i(storage.m_width, storage.m_height);
            Transform root = new GameObject("LongshipUpgrades").transform; root.SetParent(transform, false);
            Part(root, "mast", new Vector3(0.6f, 2f, 0), s_mastRemoved, 0, 0, s_mastUpgraded);
            Part(root, "lantern", new Vector3(1.2f, 1.5f, -7.5f), s_lanternDisabled, 0, 0, s_lanternUpgraded);
            Part(root, "tent", new Vector3(0, 1.5f, -3f), s_tentDisabled, s_tentStyle, 4, s_tentUpgraded);
            Part(root, "wisp", new Vector3(0, 1.5f, 6f), s_wispRemoved, 0, 0, s_wispUpgraded);
            Part(root, "maptable", new Vector3(1.2f, 1.5f, -1f), 0, 0, 0, s_mapTableUpgraded).gameObject.AddComponent<MapTable>();
            Part(root, "storage", new Vector3(-1.2f, 1.5f, -5f), 0, 0, 0, s_containerUpgradedLvl1, s_containerUpgradedLvl2);
            Part(root, "hull", new Vector3(-1.2f, 1.5f, 1f), 0, 0, 0, s_healthUpgraded, s_ashlandsUpgraded);
            Transform turrets = Part(root, "turrets", new Vector3(0, 2.5f, 3f), s_turretsDisabled, 0, 0, s_turretsUpgraded);
            foreach (bool right in new[] { false, true })
            {
                GameObject turret = new GameObject(right ? "right" : "left"); turret.transform.SetParent(turrets, false);
                turret.transform.localPosition = new Vector3(right ? 1.2f : -1.2f, 0, 0); Collide(turret); turret.AddComponent<ShipTurret>().m_right = right;
            }
            Part(root, "head", new Vector3(0, 1.5f, 8.5f), 0, s_headStyle, 4);
            Part(root, "shields", new Vector3(1.2f, 1.5f, 5f), 0, s_shieldsStyle, 4);
            Part(root, "sail", new Vector3(-0.6f, 2f, 0), 0, s_sailStyle, 4);
            GameObject trophy = new GameObject("trophy"); trophy.transform.SetParent(root, false); trophy.transform.localPosition = new Vector3(0, 1.5f, 7.5f);
            Collide(trophy); trophy.AddComponent<ShipTrophyStand>();
            Apply();
        }

        // A part: its controller on an object you can aim at, and its "model" (holding the style objects or the
        // part's own pieces) shown while it is upgraded and not switched off.
        private Transform Part(Transform root, string name, Vector3 position, int disabled, int variant, int variants, params int[] upgrades)
        {
            GameObject part = new GameObject(name); part.transform.SetParent(root, false); part.transform.localPosition = position; Collide(part);
            LongshipPartController controller = part.AddComponent<LongshipPartController>();
            controller.m_zdoPartDisabled = disabled; controller.m_zdoPartVariant = variant; controller.m_variants = variants;
            controller.m_upgradeRequirements = upgrades.Select(k => new LongshipPartController.UpgradeRequirement { m_zdoVar = k }).ToArray();
            GameObject model = new GameObject("model"); model.transform.SetParent(part.transform, false);
            for (int i = 0; i < variants; i++) new GameObject("style" + i).transform.SetParent(model.transform, false);
            return model.transform;
        }

        private static void Collide(GameObject part) { part.layer = LayerMask.NameToLayer("piece_nonsolid"); part.AddComponent<BoxCollider>().size = Vector3.one * 0.5f; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Start() { if (view && view.IsValid()) LongshipUpgrades.TrackShipZdo(view.GetZDO(), false); }

        private void Update() => Apply();

        // Shows the parts as the ZDO says; the hull and storage are set only when a flag changes, so what other code
        // sets on them afterwards (e.g. after a restore) is kept.
        internal void Apply()
        {
            if (!view || !view.IsValid()) return;
            ZDO zdo = view.GetZDO();
            string state = string.Join(",", keys.Select(k => zdo.GetInt(k)));
            if (state == applied) return;
            applied = state;
            foreach (LongshipPartController part in GetComponentsInChildren<LongshipPartController>(true)) part.Show(zdo);
            Transform mast = transform.Find("ship/mast"); if (mast) mast.gameObject.SetActive(!zdo.GetBool(s_mastRemoved));
            if (zdo.GetBool(s_ashlandsUpgraded)) { wear.m_health = LongshipUpgrades.healthUpgradeLvl2.Value; wear.m_ashDamageResist = true; }
            else if (zdo.GetBool(s_healthUpgraded)) wear.m_health = LongshipUpgrades.healthUpgradeLvl1.Value;
            int level = zdo.GetBool(s_containerUpgradedLvl2) ? 2 : zdo.GetBool(s_containerUpgradedLvl1) ? 1 : 0;
            if (!storage) return;
            storage.m_width = baseSize.x + level; storage.m_height = baseSize.y + level;
            if (storage.GetInventory() != null) { storage.GetInventory().m_width = storage.m_width; storage.GetInventory().m_height = storage.m_height; }
        }
    }
}
