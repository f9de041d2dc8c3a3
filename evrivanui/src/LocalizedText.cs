// Stand-in for the desktop program's hidden string table: the product's texts are not in the
// source. Each id gives back a placeholder made from the id alone ("_" + id), the same for every
// accessor; it is a valid XML name, header name and file name. No text is recovered from it.
public static class LocalizedText
{
    public static string bh(int id)
    {
        return "_" + id;
    }

    public static string Get(int id)
    {
        return bh(id);
    }

    public static string GetString(int id)
    {
        return bh(id);
    }
}
