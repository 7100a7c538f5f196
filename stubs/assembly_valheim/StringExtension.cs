// Stand-in for the game's StringExtension: a deterministic string hash used for RPC, ZDO and status effect keys.
public static class StringExtension
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int even = 17;
            int odd = 23;
            for (int i = 0; i < str.Length; i++)
            {
                if ((i & 1) == 0)
                {
                    even = even * 31 + str[i];
                }
                else
                {
                    odd = odd * 31 + str[i];
                }
            }
            return even + odd * 486187739;
        }
    }
}
