// Stand-in for the game's Localization: Localize replaces each $token by its English word from a small table of
// the tokens in use (AddWord adds more); unknown tokens stay as written.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Localization : MonoBehaviour
{
    public static Localization instance;
    private readonly Dictionary<string, string> m_words = new()
    {
        ["KEY_Use"] = "E", ["item_finewood"] = "Fine wood", ["item_coal"] = "Coal", ["piece_portal_tag"] = "Tag",
    };
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public void AddWord(string key, string value) => m_words[key] = value;
    public string Localize(string text) => text == null ? null : Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}
