/*
 * Lists the ship kinds that can be packed and maps between a packed item, a live ship and its
 * prefab. Each kind links a game prefab, a display label and an item name built from that label.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PortableShips.Compatibility;
namespace PortableShips
{
    internal sealed class ShipType
    {
        internal readonly string Prefab,Label,Item;internal readonly Vector3 HalfSize;
        /// <summary>
        /// The item name is PortableShips_Packed plus the label, for example
        /// PortableShips_PackedLongship for VikingShip.
        /// </summary>
        internal ShipType(string prefab,string label,Vector3 halfSize){Prefab=prefab;Label=label;Item="PortableShips_Packed"+label;HalfSize=halfSize;}
    }
    internal static class ShipIdentification
    {
        internal static readonly ShipType[] Types={new("Karve","Karve",new Vector3(3,6,6)),new("VikingShip","Longship",new Vector3(4,9,12)),new("VikingShip_Ashlands","Drakkar",new Vector3(6,12,20))};
        /// <summary>
        /// Returns null when the item has no drop prefab or no kind matches its name.
        /// </summary>
        internal static ShipType FromItem(ItemDrop.ItemData item)=>Array.Find(Types,t=>item.m_dropPrefab&&item.m_dropPrefab.name==t.Item);
        internal static ShipType FromShip(Ship ship)
        {
            ZNetView view=ship.GetComponent<ZNetView>();if(!view||!view.IsValid())return null;
            // Matches on the stable hash of the prefab recorded in the ZDO; returns null for an
            // invalid view or an unknown prefab.
            int prefab=view.GetZDO().GetPrefab();return Array.Find(Types,t=>t.Prefab.GetStableHashCode()==prefab);
        }
        internal static GameObject Resolve(ShipType type)
        {
            GameObject prefab=ZNetScene.instance.GetPrefab(type.Prefab);
            // Ship, ZNetView and WearNTear are all required because deployment reads each of them
            // from the prefab.
            InputAndFeedback.Require(prefab&&prefab.GetComponent<Ship>()&&prefab.GetComponent<ZNetView>()&&prefab.GetComponent<WearNTear>(),"Ship prefab unavailable or incompatible: "+type.Prefab);
            return prefab;
        }
    }
}
