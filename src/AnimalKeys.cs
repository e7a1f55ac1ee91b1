/*
 * Declares string constants, each prefixed "PortableShips.", that name stored animal values. The
 * constants are only defined here and carry no behavior of their own.
 */
using UnityEngine;

namespace PortableShips;

internal static class AnimalKeys
{
    internal const string Payload = "PortableShips.Animal", State = "PortableShips.AnimalState", Tx = "PortableShips.AnimalTransaction",
        Identity = "PortableShips.AnimalIdentity", Scale = "PortableShips.AnimalScale", Appearance = "PortableShips.AnimalAppearance",
        Lease = "PortableShips.AnimalLease", Expires = "PortableShips.AnimalLeaseExpires";
}
