// Stand-in helper shared by the OdinHorse and Monstrum stand-ins: adds one of their animals through Jotunn as a
// clone of a vanilla placeholder animal (Character, ZNetView, CapsuleCollider, Tameable, MonsterAI, Procreation,
// saddle where the base has one) under its own name and label, with its trophy as a clone of TrophyBoar.
using System;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

internal static class ModAnimals
{
    internal static GameObject Add(string name, string basePrefab, string trophy, string label, Action<GameObject> setup = null)
    {
        GameObject prefab = PrefabManager.Instance.GetPrefab(name);
        if (prefab) return prefab;
        prefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
        if (!prefab) return null;
        prefab.GetComponent<Character>().m_name = label;
        setup?.Invoke(prefab);
        PrefabManager.Instance.AddPrefab(prefab);
        if (PrefabManager.Instance.GetPrefab(trophy)) return prefab;
        CustomItem item = new CustomItem(trophy, "TrophyBoar");
        if (!item.ItemDrop) return prefab;
        ItemDrop.ItemData data = item.ItemDrop.m_itemData;
        data.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(data.m_shared, null);
        data.m_shared.m_name = label + " trophy";
        ItemManager.Instance.AddItem(item);
        return prefab;
    }

    // The adult's young is born as the young prefab, which grows up into the adult.
    internal static void Link(string adult, string young)
    {
        GameObject grown = PrefabManager.Instance.GetPrefab(adult), child = PrefabManager.Instance.GetPrefab(young);
        if (!grown || !child) return;
        if (grown.GetComponent<Procreation>()) grown.GetComponent<Procreation>().m_offspring = child;
        if (child.GetComponent<Growup>()) child.GetComponent<Growup>().m_grownPrefab = grown;
    }
}
