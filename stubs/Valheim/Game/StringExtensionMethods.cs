// Stand-in for the game's StringExtensionMethods: a stable, deterministic string hash (FNV-1a, 32 bit) used for
// prefab names and ZDO keys.
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked { uint h = 2166136261; foreach (char c in str) h = (h ^ c) * 16777619; return (int)h; }
    }
}
