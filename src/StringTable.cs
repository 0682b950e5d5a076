/// <summary>
/// The program's own strings are hidden: each number reads as "str" followed by the number
/// (bai(7390) is "str7390"). The texts themselves are not part of these files.
/// </summary>
internal static class StringTable
{
    public static string bai(int n)
    {
        return "str" + n;
    }

    public static string Get(int n)
    {
        return bai(n);
    }
}
