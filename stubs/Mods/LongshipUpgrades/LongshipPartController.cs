// Stand-in for Longship Upgrades' LongshipPartController: one upgradeable part of a Longship. Using it sets its next
// upgrade flag in the ship's ZDO; once upgraded it switches the part off and on (m_zdoPartDisabled) or, with alt or
// when it has no switch, steps to the next style (m_zdoPartVariant).
using System.Linq;
using UnityEngine;

namespace LongshipUpgrades
{
    public class LongshipPartController : MonoBehaviour, Interactable, Hoverable
    {
        public class UpgradeRequirement { public int m_zdoVar; }
        public int m_zdoPartDisabled, m_zdoPartVariant, m_variants;
        public UpgradeRequirement[] m_upgradeRequirements = new UpgradeRequirement[0];

        private ZDO Zdo { get { ZNetView view = GetComponentInParent<ZNetView>(); return view && view.IsValid() ? view.GetZDO() : null; } }
        private UpgradeRequirement Next(ZDO zdo) => m_upgradeRequirements.FirstOrDefault(r => !zdo.GetBool(r.m_zdoVar));

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            ZDO zdo = Zdo;
            if (hold || zdo == null) return false;
            UpgradeRequirement next = Next(zdo);
            string done;
            if (next != null) { zdo.Set(next.m_zdoVar, true); done = name + " upgraded"; }
            else if (m_zdoPartVariant != 0 && (alt || m_zdoPartDisabled == 0)) { zdo.Set(m_zdoPartVariant, (zdo.GetInt(m_zdoPartVariant) + 1) % m_variants); done = name + " style " + zdo.GetInt(m_zdoPartVariant); }
            else if (m_zdoPartDisabled != 0) { zdo.Set(m_zdoPartDisabled, !zdo.GetBool(m_zdoPartDisabled)); done = name + (zdo.GetBool(m_zdoPartDisabled) ? " off" : " on"); }
            else return false;
            GetComponentInParent<LongshipCustomizableParts>()?.Apply();
            (user as Player)?.Message(MessageHud.MessageType.Center, done);
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetHoverName() => "Longship " + name;
        public string GetHoverText()
        {
            ZDO zdo = Zdo; if (zdo == null) return "";
            return GetHoverName() + (Next(zdo) != null ? "\n[<color=yellow><b>$KEY_Use</b></color>] Upgrade" : m_zdoPartDisabled != 0 ? "\n[<color=yellow><b>$KEY_Use</b></color>] Switch " + (zdo.GetBool(m_zdoPartDisabled) ? "on" : "off") : "")
                + (m_zdoPartVariant != 0 ? "\nStyle " + zdo.GetInt(m_zdoPartVariant) : "");
        }

        internal void Show(ZDO zdo)
        {
            Transform model = transform.Find("model");
            model.gameObject.SetActive((m_upgradeRequirements.Length == 0 || zdo.GetBool(m_upgradeRequirements[0].m_zdoVar)) && (m_zdoPartDisabled == 0 || !zdo.GetBool(m_zdoPartDisabled)));
            for (int i = 0; i < m_variants; i++) model.GetChild(i).gameObject.SetActive(i == zdo.GetInt(m_zdoPartVariant));
        }
    }
}
