/*
 * Ranks occupancy: being attached counts as seated and comes before steering, then sitting, then
 * standing aboard.
 */
namespace PortableShips;

internal static class ShipOccupancyPolicy
{
    internal static ShipOccupancyReason Evaluate(bool local, bool attached, bool controlsShip, bool sitting, bool swimming, bool standingOnShip, bool supportedByShip, bool replicatedParent)
    {
        if (attached) return ShipOccupancyReason.Seated;
        if (controlsShip) return ShipOccupancyReason.Helm;
        // Swimming players count as clear unless they are sitting.
        bool foot = standingOnShip || supportedByShip, vehicle = !local && replicatedParent;
        if (sitting && (foot || vehicle)) return ShipOccupancyReason.Seated;
        return !swimming && (foot || vehicle) ? ShipOccupancyReason.Aboard : ShipOccupancyReason.Clear;
    }
}
