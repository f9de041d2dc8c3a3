// Stand-in for the service's hidden string table: the product's texts are not in the source.
// Each id gives back a placeholder made from the id alone ("_" + id), the same for both
// accessors; it is a valid XML name, header name and file name. No text is recovered from it.
public static class StringTable
{
    public static string bi(int id)
    {
        return "_" + id;
    }

    public static string Get(int id)
    {
        return bi(id);
    }
}
