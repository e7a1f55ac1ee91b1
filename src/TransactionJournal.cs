/*
 * Appends one tab-separated line per transaction step to a log in the BepInEx config folder and
 * mirrors it to the plugin log; NewId gives 32-character hex ids.
 */
using System;
using System.IO;
using BepInEx;

namespace PortableShips
{
    /// <summary>Durable transaction records.</summary>
    internal static class TransactionJournal
    {
        /// <summary>
        /// ZDO key holding a ship's unfinished-transaction marker; empty means none.
        /// </summary>
        internal const string Lock = "PortableShips.Transaction";
        internal static void Write(string tx, string phase, string detail)
        {
            // Opened per write in append mode and shared for reading.
            using (FileStream stream = new FileStream(Path.Combine(Paths.ConfigPath, "PortableShips.transactions.log"), FileMode.Append, FileAccess.Write, FileShare.Read))
            using (StreamWriter writer = new StreamWriter(stream))
            {
                // Uses a UTC round-trip timestamp; newlines are replaced so each record stays on
                // one line.
                writer.WriteLine(string.Format("{0:O}\t{1}\t{2}\t{3}", DateTime.UtcNow, tx, phase, detail.Replace('\n', ' ').Replace('\r', ' ')));
                writer.Flush();
                // Flush(true) asks the OS to write the data through to disk.
                stream.Flush(true);
                PortableShipsPlugin.Instance.LogInfo("Transaction " + tx + ": " + phase + " " + detail);
            }
        }

        internal static string NewId() { return Guid.NewGuid().ToString("N"); }
    }
}
