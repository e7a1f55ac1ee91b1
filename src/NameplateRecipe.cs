/*
 * Holds the nameplate's crafting requirements as two index-paired arrays, plus the rules that
 * decide whether a ship name is accepted.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using PortableShips.Compatibility;
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace PortableShips
{
    internal static class NameplateRecipe
    {
        /// <summary>
        /// Paired by index with Amounts, so both arrays must keep the same length and order.
        /// </summary>
        internal static readonly string[] Prefabs={"FineWood","Coal"};
        internal static readonly int[] Amounts={2,2};
    }
    internal static class ShipNameRules
    {
        internal const int Limit=128;
        internal static bool IsValid(string name)
        {
            // Rejects null, names longer than 128 UTF-16 units, and any leading or trailing
            // whitespace.
            if(name==null||name.Length>Limit||name!=name.Trim())return false;
            for(int i=0;i<name.Length;i++)
            {
                char c=name[i];
                if(char.IsControl(c)||c==0x2028||c==0x2029||c=='<'||c=='>'||c=='$')return false;
                // A high surrogate must be followed by a low one, which ++i then skips; a lone low
                // surrogate fails.
                if(char.IsHighSurrogate(c)){if(i+1>=name.Length||!char.IsLowSurrogate(name[++i]))return false;}
                else if(char.IsLowSurrogate(c))return false;
            }
            return true;
        }
    }
}
