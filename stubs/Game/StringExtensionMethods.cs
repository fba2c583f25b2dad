// Stand-in for the game's StringExtensionMethods (not the real game code): a hash of a string that is the same in
// every process (FNV-1a over the UTF-16 chars), used for prefab names, ZDO keys and RPC names.
public static partial class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261u;
            foreach (char c in str) { h ^= c; h *= 16777619u; }
            return (int)h;
        }
    }
}
