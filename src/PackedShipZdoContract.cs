/*
 * Lists the string keys for packed-ship stored values, plus the reasons a ship can count as
 * occupied.
 */
namespace PortableShips;

internal static class PackedShipKeys
{
    internal const string Schema = "PortableShips.Schema", State = "PortableShips.State", Health = "PortableShips.Health", Ship = "PortableShips.Ship";
    internal const string Tx = "PortableShips.Transaction", UpgradeKind = "PortableShips.UpgradeKind";
    /// <summary>
    /// Upgrades reuses UpgradePayload.ItemKey, so both files always name the same stored value.
    /// </summary>
    internal const string Upgrades = Compatibility.UpgradePayload.ItemKey, Boon = "PortableShips.SkidbladnirBoon", Nameplate = "PortableShips.Nameplate";
    internal const string Name = "PortableShips.ShipName", PortalLevel = "PortableShips.PortalLevel", PortalId = "PortableShips.PortalId", PortalTag = "PortableShips.PortalTag";
    internal const string Horn = "PortableShips.WindHorn", HornId = "PortableShips.WindHornId", HornReady = "PortableShips.WindHornReadyUtc";
}

internal enum ShipOccupancyReason { Clear, Seated, Helm, Aboard }
