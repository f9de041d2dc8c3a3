/// <summary>
/// True only for Windows version 6.2 or later, such as 6.2 or 10.0 but not 6.1, and then only if
/// PlatformFeatures.IsAvailable also returns true.
/// </summary>
internal static class WindowsVersionCheck {
    public static bool IsSupportedWindowsVersion {
        get {
            if (System.Environment.OSVersion.Version.Major < 6) {
                return false;
            }

            if (System.Environment.OSVersion.Version.Major == 6) {
                if (System.Environment.OSVersion.Version.Minor < 2) {
                    return false;
                }
            }

            return PlatformFeatures.IsAvailable();
        }
    }
}
