/// <summary>
/// Holds the outcome of the tamper check: once a() has marked the program as tampered, every
/// mount is refused for the rest of the process.
/// </summary>
internal static class IntegrityGuard
{
    private static bool tampered;

    public static bool IsTampered
    {
        get { return tampered; }
    }

    public static void a()
    {
        tampered = true;
    }
}
