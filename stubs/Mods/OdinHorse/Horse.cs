// Stand-in for OdinHorse's horse component: on each horse and foal it registers the armor and wait RPCs, gives a new
// horse a coat from the palette ("HorseMaterial" in its ZDO), and shows the coat on its body,
// the armor while "HaveArmor" is set, and holds the horse still while "IsWaiting" is set.
using UnityEngine;

namespace OdinHorse
{
    public class Horse : MonoBehaviour
    {
        private ZNetView view; private Tameable tameable; private int shownCoat = -1;

        private void Awake()
        {
            view = GetComponent<ZNetView>(); tameable = GetComponent<Tameable>();
            if (!view || !view.IsValid()) return;
            view.Register("rae_AddArmor", sender => tameable.RPC_AddArmor(sender));
            view.Register("rae_RemoveArmor", sender => tameable.RPC_RemoveArmor(sender));
            view.Register("rae_ToggleWait", sender => tameable.RPC_ToggleWait(sender));
            ZDO zdo = view.GetZDO();
            if (view.IsOwner() && zdo.GetInt("HorseMaterial", -1) < 0) zdo.Set("HorseMaterial", (int)((uint)zdo.m_uid.GetHashCode() % (uint)OdinHorse.horseMaterials.Count));
        }

        private void Update()
        {
            if (!view || !view.IsValid()) return;
            ZDO zdo = view.GetZDO(); int coat = zdo.GetInt("HorseMaterial", -1);
            if (coat != shownCoat && coat >= 0 && coat < OdinHorse.horseMaterials.Count)
            {
                foreach (SkinnedMeshRenderer body in GetComponentsInChildren<SkinnedMeshRenderer>(true)) body.sharedMaterial = OdinHorse.horseMaterials[coat];
                shownCoat = coat;
            }
            transform.Find("HorseArmor").gameObject.SetActive(zdo.GetBool("HaveArmor"));
            if (zdo.GetBool("IsWaiting") && GetComponent<Rigidbody>()) GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
        }
    }
}
