// Stand-in for the program's hidden strings: they stay hidden, and GetString returns a marker
// that names the number asked for, e.g. "[-1915542266]".
public static class ResourceStrings
{
    public static string GetString(int id)
    {
        return "[" + id + "]";
    }
}
