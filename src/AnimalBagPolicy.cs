/*
 * Decides whether an encoded saddlebag value holds no items. Null or empty text counts as empty;
 * otherwise the Base64 bytes must carry a known version followed only by a zero slot count.
 */
using System;
using System.IO;

namespace PortableShips
{
    internal static class AnimalBagPolicy
    {
        internal static bool Empty(string encoded)
        {
            if (string.IsNullOrEmpty(encoded)) return true;
            // Any longer text is treated as holding items, without decoding it.
            if (encoded.Length > 24) return false;
            try
            {
                using MemoryStream ms = new(Convert.FromBase64String(encoded), false);
                using BinaryReader reader = new(ms);
                int version = reader.ReadInt32();
                if (version < 1 || version > 110) return false;
                // Very old bags used an integer slot count.
                return (version >= 108 ? reader.ReadUInt16() : reader.ReadInt32()) == 0 && ms.Position == ms.Length;
            }
            catch (Exception ex) when (ex is FormatException or IOException or ArgumentException) { return false; }
        }
    }
}
