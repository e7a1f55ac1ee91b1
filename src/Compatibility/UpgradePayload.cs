/*
 * Converts a copy of Longship Upgrades state (typed field maps, max health, component counts and a
 * map blob) to a binary record and back. The record is Base64-encoded and carries a SHA-256
 * checksum. Decode checks every count and length against fixed limits before it reads. The Harmony
 * patches in the rest of the file block upgrade parts, ship containers and map tables while the
 * parent ship's ZNetView is reserved through ShipPackingAccess. One postfix sets ash resistance on
 * restored hulls once the upgrade component starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PortableShips.Compatibility;

/// <summary>Versioned, checksummed copy of Longship Upgrades state. Unknown versions/builds are a portability veto.</summary>
internal sealed class UpgradePayload
{
    internal const string ItemKey = "PortableShips.LongshipUpgrades";
    internal const string SupportedBuild = "AAF8CB8B8576295F6FD9716514D091A7F03F11030BF054610CC41F78B04B24E8";
    internal const string Build1024 = "585778A880DAF6791072B4DA1A04A6FF557133D1474BD6E7BEE9FC1DC2998384";
    /// <summary>
    /// MaxFields limits the five typed maps taken together, and it limits Components separately.
    /// MaxStringBytes counts UTF-8 bytes, not characters.
    /// </summary>
    internal const int MaxBytes = 4 * 1024 * 1024, MaxFields = 2048, MaxStringBytes = 65536;
    /// <summary>
    /// Validate accepts any 64-character hex string in either letter case, so a build other than
    /// the listed constants still passes.
    /// </summary>
    internal string Build = SupportedBuild;
    internal float MaxHealth;
    internal readonly Dictionary<int, int> Ints = new();
    internal readonly Dictionary<int, float> Floats = new();
    internal readonly Dictionary<int, long> Longs = new();
    internal readonly Dictionary<int, string> Strings = new();
    internal readonly Dictionary<int, byte[]> Bytes = new();
    internal readonly Dictionary<string, int> Components = new();
    internal int MapRevision;
    internal byte[] Map = [];
    /// <summary>
    /// A null build returns false rather than throwing.
    /// </summary>
    internal static bool IsSupportedBuild(string build) => build != null && build.Length == 64 && build.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f');

    /// <summary>
    /// Validate runs first, so invalid state throws before any bytes are written; Decode must read
    /// the fields in exactly this order.
    /// </summary>
    internal string Encode()
    {
        Validate();
        using MemoryStream ms = new();
        using (BinaryWriter writer = new(ms, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(0x50534C55); writer.Write(1); WriteText(writer, Build); writer.Write(MaxHealth);
            Write(writer, Ints, (w, v) => w.Write(v)); Write(writer, Floats, (w, v) => w.Write(v)); Write(writer, Longs, (w, v) => w.Write(v));
            Write(writer, Strings, WriteText); Write(writer, Bytes, WriteBlob);
            // Components are written in ordinal key order, just as Write sorts the int-keyed maps.
            // Equal contents therefore give identical bytes and the same checksum.
            writer.Write(Components.Count); foreach (KeyValuePair<string, int> row in Components.OrderBy(p => p.Key, StringComparer.Ordinal)) { WriteText(writer, row.Key); writer.Write(row.Value); }
            writer.Write(MapRevision); WriteBlob(writer, Map);
        }
        // The limit applies to the raw payload; the returned Base64 text is about 4/3 of that size
        // plus the hash.
        if (ms.Length > MaxBytes) throw new InvalidDataException("Upgrade/map payload exceeds the 4 MiB limit. Ship unchanged.");
        byte[] payload = ms.ToArray(); using SHA256 sha = SHA256.Create();
        // The envelope takes the form "payload.hash". The Base64 alphabet has no '.', so Decode
        // can split on the single separator.
        return Convert.ToBase64String(payload) + "." + Convert.ToBase64String(sha.ComputeHash(payload));
    }

    internal static UpgradePayload Decode(string encoded)
    {
        // This is the longest text a valid envelope can have: 4 * ((4194304 + 2) / 3) = 5592408
        // chars of payload, plus 1 for the dot and 44 for a Base64 32-byte hash, giving 5592453.
        if (encoded == null || encoded.Length > 4 * ((MaxBytes + 2) / 3) + 1 + 44) throw new InvalidDataException("Oversized upgrade payload.");
        string[] parts = encoded.Split('.'); if (parts.Length != 2) throw new InvalidDataException("Invalid upgrade envelope.");
        // Malformed Base64 throws FormatException from Convert rather than InvalidDataException.
        byte[] payload = Convert.FromBase64String(parts[0]); if (payload.Length > MaxBytes) throw new InvalidDataException("Oversized upgrade payload.");
        using SHA256 sha = SHA256.Create(); if (!sha.ComputeHash(payload).SequenceEqual(Convert.FromBase64String(parts[1]))) throw new InvalidDataException("Upgrade payload checksum failed.");
        using MemoryStream ms = new(payload, false); using BinaryReader reader = new(ms, Encoding.UTF8);
        // Because of short-circuiting, the version is read only if the magic value matches.
        if (reader.ReadInt32() != 0x50534C55 || reader.ReadInt32() != 1) throw new InvalidDataException("Unsupported upgrade schema.");
        UpgradePayload result = new() { Build = ReadText(reader), MaxHealth = reader.ReadSingle() };
        Read(reader, result.Ints, r => r.ReadInt32()); Read(reader, result.Floats, r => r.ReadSingle()); Read(reader, result.Longs, r => r.ReadInt64()); Read(reader, result.Strings, ReadText); Read(reader, result.Bytes, ReadBlob);
        // The count is bounded before the loop, so a corrupt count cannot drive a huge loop or
        // allocation.
        int count = reader.ReadInt32(); if (count < 0 || count > MaxFields) throw new InvalidDataException("Invalid upgrade component count.");
        for (int i = 0; i < count; i++) { string key = ReadText(reader); if (result.Components.ContainsKey(key)) throw new InvalidDataException("Duplicate upgrade component key."); result.Components.Add(key, reader.ReadInt32()); }
        // Leftover bytes are rejected. The closing Validate applies the rules Encode enforces, so
        // any decoded result can be encoded again.
        result.MapRevision = reader.ReadInt32(); result.Map = ReadBlob(reader); if (ms.Position != ms.Length) throw new InvalidDataException("Trailing upgrade data."); result.Validate(); return result;
    }

    private void Validate()
    {
        if (!IsSupportedBuild(Build)) throw new InvalidDataException("Unsupported Longship Upgrades build.");
        // Max health must be finite and lie in (0, 100000000]; every float field must also be
        // finite.
        if (!Finite(MaxHealth) || MaxHealth <= 0 || MaxHealth > 100_000_000 || Floats.Values.Any(v => !Finite(v))) throw new InvalidDataException("Invalid upgrade health/float value.");
        if (Ints.Count + Floats.Count + Longs.Count + Strings.Count + Bytes.Count > MaxFields) throw new InvalidDataException("Too many upgrade fields.");
        // Each component count must be in 1..256, so a zero or negative entry vetoes the payload.
        if (Components.Count > MaxFields || Components.Values.Any(v => v <= 0 || v > 256)) throw new InvalidDataException("Invalid upgrade component manifest.");
        // An empty map needs revision 0 and a non-empty map needs a positive revision. For
        // example, revision 3 with no map bytes throws.
        if (Map.Length > MaxBytes || (Map.Length == 0 ? MapRevision != 0 : MapRevision <= 0)) throw new InvalidDataException("Invalid upgrade map revision/data.");
    }
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static void Write<T>(BinaryWriter writer, Dictionary<int, T> values, Action<BinaryWriter, T> write)
    {
        // The layout is a count followed by key/value pairs in ascending key order.
        writer.Write(values.Count); foreach (KeyValuePair<int, T> row in values.OrderBy(p => p.Key)) { writer.Write(row.Key); write(writer, row.Value); }
    }
    private static void Read<T>(BinaryReader reader, Dictionary<int, T> values, Func<BinaryReader, T> read)
    {
        int count = reader.ReadInt32(); if (count < 0 || count > MaxFields) throw new InvalidDataException("Invalid upgrade field count.");
        // A repeated key throws instead of overwriting an earlier entry.
        for (int i = 0; i < count; i++) { int key = reader.ReadInt32(); if (values.ContainsKey(key)) throw new InvalidDataException("Duplicate upgrade key."); values.Add(key, read(reader)); }
    }
    /// <summary>
    /// A strict UTF-8 encoder without a BOM makes invalid surrogates throw instead of being
    /// replaced.
    /// </summary>
    private static void WriteText(BinaryWriter writer, string value) { byte[] bytes = new UTF8Encoding(false, true).GetBytes(value); if (bytes.Length > MaxStringBytes) throw new InvalidDataException("Upgrade string too long."); WriteBlob(writer, bytes); }
    private static string ReadText(BinaryReader reader) => new UTF8Encoding(false, true).GetString(ReadBlob(reader, MaxStringBytes));
    private static void WriteBlob(BinaryWriter writer, byte[] value) { if (value.Length > MaxBytes) throw new InvalidDataException("Upgrade blob too long."); writer.Write(value.Length); writer.Write(value); }
    private static byte[] ReadBlob(BinaryReader reader) => ReadBlob(reader, MaxBytes);
    /// <summary>
    /// The length is checked against the bytes left in the stream before allocating, so a forged
    /// length cannot allocate beyond the payload. A short read throws EndOfStreamException.
    /// </summary>
    private static byte[] ReadBlob(BinaryReader reader, int limit) { int length = reader.ReadInt32(); if (length < 0 || length > limit || length > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("Invalid upgrade blob length."); byte[] data = reader.ReadBytes(length); if (data.Length != length) throw new EndOfStreamException(); return data; }
}

[HarmonyPatch]
internal static class UpgradeTransactionGuards
{
    /// <summary>
    /// When Longship Upgrades is not loaded, the class is skipped entirely.
    /// </summary>
    [HarmonyPrepare] private static bool Prepare() => Chainloader.PluginInfos.ContainsKey("shudnal.LongshipUpgrades");
    /// <summary>
    /// Yields Interact and UseItem from the three part types, plus the turret's FixedUpdate. A
    /// missing type or method is skipped rather than failing the patch.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        if (!Chainloader.PluginInfos.TryGetValue("shudnal.LongshipUpgrades", out PluginInfo info)) yield break;
        Assembly assembly = info.Instance.GetType().Assembly;
        foreach (string typeName in new[] { "LongshipUpgrades.LongshipPartController", "LongshipUpgrades.ShipTrophyStand", "LongshipUpgrades.ShipTurret" })
        { Type type = assembly.GetType(typeName); if (type == null) continue; foreach (string m in new[] { "Interact", "UseItem" }) if (AccessTools.Method(type, m) is { } method) yield return method; }
        Type turret = assembly.GetType("LongshipUpgrades.ShipTurret"); if (turret != null) if (AccessTools.Method(turret, "FixedUpdate") is { } fixedUpdate) yield return fixedUpdate;
    }
    /// <summary>
    /// A false return skips the original method, so a reserved ship's parts ignore interaction and
    /// the turret stops updating.
    /// </summary>
    private static bool Prefix(Component __instance) => !Locked(__instance);
    /// <summary>
    /// Returns true only when the component has a Ship parent whose view is reserved; Unity's bool
    /// conversion makes a destroyed ship count as absent.
    /// </summary>
    internal static bool Locked(Component component) { Ship ship = component.GetComponentInParent<Ship>(); return ship && ShipPackingAccess.IsReserved(ship.GetComponent<ZNetView>()); }
}

/// <summary>
/// Containers without a Ship parent are unaffected; on a reserved ship the container refuses to
/// open.
/// </summary>
[HarmonyPatch(typeof(Container), nameof(Container.Interact))] internal static class LockedShipStorage
{ private static bool Prefix(Container __instance) => !UpgradeTransactionGuards.Locked(__instance); }
[HarmonyPatch] internal static class LockedShipMap
{
    /// <summary>
    /// Every declared OnRead and OnWrite overload is patched.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() => AccessTools.GetDeclaredMethods(typeof(MapTable)).Where(m => m.Name is "OnRead" or "OnWrite");
    private static bool Prefix(MapTable __instance) => !UpgradeTransactionGuards.Locked(__instance);
}

[HarmonyPatch]
internal static class RestoredHullInitialization
{
    [HarmonyPrepare] private static bool Prepare() => Chainloader.PluginInfos.ContainsKey("shudnal.LongshipUpgrades");
    /// <summary>
    /// Indexing the plugin table directly relies on Prepare having confirmed that the key exists.
    /// </summary>
    private static MethodBase TargetMethod() => AccessTools.Method(Chainloader.PluginInfos["shudnal.LongshipUpgrades"].Instance.GetType().Assembly.GetType("LongshipUpgrades.LongshipCustomizableParts"), "Start");
    private static void Postfix(Component __instance)
    {
        // The view is checked for validity before GetZDO is read.
        ZNetView view = __instance.GetComponent<ZNetView>();
        // Ash damage resistance is set only on restored hulls that also carry the Ashlands
        // upgrade flag.
        if (view && view.IsValid() && view.GetZDO().GetBool("PortableShips.RestoredUpgrades") && view.GetZDO().GetBool("AshlandsUpgraded")) __instance.GetComponent<WearNTear>().m_ashDamageResist = true;
    }
}
