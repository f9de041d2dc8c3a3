internal static class DisplayLabels
{
    public static string PrimaryText
    {
        get { return StringTable.bi(9796); }
    }

    public static string SecondaryText
    {
        get { return StringTable.bi(9854); }
    }

    public static string TertiaryText
    {
        get { return StringTable.bi(9847); }
    }

    public static string FallbackText
    {
        get { return StringTable.bi(9618); }
    }
}
