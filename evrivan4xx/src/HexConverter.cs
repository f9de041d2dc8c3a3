using System;
using System.Text.RegularExpressions;

internal static class HexConverter
{
    public static String ToHexString(byte[] ba)
    {
        // BitConverter gives "AB-CD" style output. Removing the dashes and lowering the case
        // yields "abcd", which keeps hex strings comparable by ordinal equality.
        return BitConverter.ToString(ba).Replace("-", string.Empty).ToLowerInvariant();
    }

    public static byte[] FromHexString(String hex)
    {
        if (string.IsNullOrEmpty(hex))
            return new byte[0];

        // An odd length cannot split into whole bytes, so the input is rejected as empty rather
        // than truncated.
        if (hex.Length % 2 != 0)
            return new byte[0];

        if (IsValidHex(hex) == false)
            return new byte[0];

        byte[] temp = new byte[hex.Length / 2];
        for (int i = 0; i < temp.Length; i++)
        {
            // Each pair is parsed as base 16. For example, "0aff" becomes { 0x0A, 0xFF }.
            temp[i] = System.Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }
        return temp;
    }

    public static bool IsValidHex(string value)
    {
        // The empty check runs first, so null never reaches the regex.
        return !string.IsNullOrEmpty(value) && isHex.IsMatch(value);
    }

    public static bool IsHexOfLength(string value, int length)
    {
        return IsValidHex(value) == true && value.Length == length;
    }

    private static Regex isHex = new Regex(@"\A\b[0-9a-fA-F]+\b\Z", RegexOptions.Compiled);
}
