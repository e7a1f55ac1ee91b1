// Stand-in for Longship Upgrades' ShipTurret: a turret on one side of an upgraded Longship. It takes ammunition and
// target trophies (UseItem), gives the ammunition back or clears its targets (Interact), and each physics step shoots
// the nearest wild creature on its side within range whose prefab is one of its targets (any, when it has none).
using System.Linq;
using UnityEngine;

namespace LongshipUpgrades
{
    public class ShipTurret : MonoBehaviour, Interactable, Hoverable
    {
        public bool m_right;
        public float m_range = 40f, m_reload = 2f, m_damage = 20f;
        private float reloaded;

        private ZNetView View => GetComponentInParent<ZNetView>();
        public int GetTargetsZDO() => (m_right ? "targetsRight" : "targetsLeft").GetStableHashCode();
        public string GetTargetZDO(int index) => (m_right ? "targetright" : "targetleft") + index;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            ZNetView view = View;
            if (!view || !view.IsValid() || !view.IsOwner() || Time.time < reloaded) return;
            ZDO zdo = view.GetZDO(); int ammo = zdo.GetInt(ZDOVars.s_ammo), count = zdo.GetInt(GetTargetsZDO());
            if (ammo <= 0) return;
            int[] targets = Enumerable.Range(0, count).Select(i => zdo.GetString(GetTargetZDO(i), "").GetStableHashCode()).ToArray();
            Transform ship = view.transform;
            Character target = Object.FindObjectsByType<Character>(FindObjectsSortMode.None)
                .Where(c => !c.IsPlayer() && !c.IsTamed() && !c.IsDead() && c.GetComponent<ZNetView>() && c.GetComponent<ZNetView>().IsValid()
                    && Vector3.Distance(c.transform.position, transform.position) <= m_range && ship.InverseTransformPoint(c.transform.position).x > 0 == m_right
                    && (count == 0 || targets.Contains(c.GetComponent<ZNetView>().GetZDO().GetPrefab())))
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
            if (!target) return;
            reloaded = Time.time + m_reload;
            zdo.Set(ZDOVars.s_ammo, ammo - 1);
            transform.rotation = Quaternion.LookRotation(target.transform.position - transform.position);
            target.Damage(m_damage);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            ZNetView view = View;
            if (hold || !view || !view.IsValid()) return false;
            ZDO zdo = view.GetZDO();
            if (alt) { zdo.Set(GetTargetsZDO(), 0); return true; }
            GameObject ammo = ObjectDB.instance.GetItemPrefab(zdo.GetString(ZDOVars.s_ammoType, ""));
            if (zdo.GetInt(ZDOVars.s_ammo) <= 0 || !ammo || !user.GetInventory().AddItem(ammo, zdo.GetInt(ZDOVars.s_ammo))) return false;
            zdo.Set(ZDOVars.s_ammo, 0); zdo.Set(ZDOVars.s_ammoType, "");
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            ZNetView view = View; string name = item?.m_dropPrefab ? item.m_dropPrefab.name : "";
            if (!view || !view.IsValid() || name.Length == 0) return false;
            ZDO zdo = view.GetZDO(); int count = zdo.GetInt(GetTargetsZDO());
            if (name.StartsWith("Trophy"))
            {
                if (count >= 256) return false;
                zdo.Set(GetTargetZDO(count), name.Substring(6)); zdo.Set(GetTargetsZDO(), count + 1);
                return true;
            }
            string loaded = zdo.GetString(ZDOVars.s_ammoType, "");
            if (loaded.Length != 0 && loaded != name) return false;
            zdo.Set(ZDOVars.s_ammoType, name); zdo.Set(ZDOVars.s_ammo, zdo.GetInt(ZDOVars.s_ammo) + item.m_stack);
            return user.GetInventory().RemoveItem(item);
        }

        public string GetHoverName() => "Longship turret";
        public string GetHoverText()
        {
            ZNetView view = View; if (!view || !view.IsValid()) return "";
            ZDO zdo = view.GetZDO();
            return GetHoverName() + "\nAmmo: " + zdo.GetInt(ZDOVars.s_ammo) + " " + zdo.GetString(ZDOVars.s_ammoType, "") + "\nTargets: "
                + (zdo.GetInt(GetTargetsZDO()) == 0 ? "any" : string.Join(", ", Enumerable.Range(0, zdo.GetInt(GetTargetsZDO())).Select(i => zdo.GetString(GetTargetZDO(i), ""))));
        }
    }
}
