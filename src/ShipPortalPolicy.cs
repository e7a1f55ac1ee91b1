/*
 * Validates a ship's stored portal settings (level, id and tag) and holds the item costs for the
 * two material sets. Level 0 means no portal and requires an empty id and tag. Levels 1 and 2 need
 * a GUID in "N" form and are accepted by Read only for the Drakkar prefab.
 */
namespace PortableShips
{
    using HarmonyLib;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using Jotunn.Entities;
    using Jotunn.Managers;
    using UnityEngine;

    #region Portal Policy
    internal static class ShipPortalPolicy
    {
        internal const string Drakkar = "VikingShip_Ashlands";
        /// <summary>
        /// Cost names and amounts are paired by index: for example, WoodCosts[1] uses
        /// WoodAmounts[1], which is 20.
        /// </summary>
        internal static readonly string[] WoodCosts =
            { "GreydwarfEye", "FineWood", "SurtlingCore" };
        internal static readonly int[] WoodAmounts = { 10, 20, 2 };
        internal static readonly string[] StoneCosts =
            { "GreydwarfEye", "Grausten", "MoltenCore" };
        internal static readonly int[] StoneAmounts = { 10, 30, 2 };
        /// <summary>
        /// Rejects null and anything over 10 characters before applying the shared ship-name rules.
        /// </summary>
        internal static bool ValidTag(string value)
        {
            return value != null && value.Length <= 10
                && ShipNameRules.IsValid(value);
        }

        internal static bool Valid(int level, string id, string tag)
        {
            return level is >= 0 and <= 2 && ValidTag(tag)
                && (level == 0
                    ? id == "" && tag == ""
                    : Guid.TryParseExact(id, "N", out _));
        }

        /// <summary>
        /// The raw level must be exactly "0", "1" or "2", so a value like " 1" or "+1" is rejected
        /// before parsing. Missing id or tag keys, or null values, fail.
        /// </summary>
        internal static bool Read(IDictionary<string, string> data, string ship,
            out int level, out string id, out string tag)
        {
            level = 0;
            id = tag = "";
            if (!data.TryGetValue("PortableShips.PortalLevel", out string raw)
                || (raw != "0" && raw != "1" && raw != "2")
                || !int.TryParse(raw, NumberStyles.None,
                    CultureInfo.InvariantCulture, out level)
                || !data.TryGetValue("PortableShips.PortalId", out string rawId)
                || !data.TryGetValue("PortableShips.PortalTag", out string rawTag)
                || rawId == null || rawTag == null)
            {
                return false;
            }
            id = rawId;
            tag = rawTag;
            return Valid(level, id, tag) && (level == 0 || ship == Drakkar);
        }
    }
    #endregion

}
