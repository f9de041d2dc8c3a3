/*
 * Checks a string against name-label rules using ASCII letter and digit tests.
 */
using System;

internal sealed class HostNameRules
{
    private static bool IsDigit(char value)
    {
        return value >= '0' && value <= '9';
    }

    private static bool IsLetter(char value)
    {
        return (value >= 'a' && value <= 'z') || (value >= 'A' && value <= 'Z');
    }
    public static bool IsValidLabel(string label)
    {
        // Accepts 3 to 63 characters that start with a letter or digit, do not end with '-',
        // contain no "--" and equal their lowercase form; the loop then rejects anything other
        // than letters, digits and '-'. "my-bucket1" passes, "ab" fails on length and "My-b" fails
        // on case.
        if ((string.IsNullOrEmpty(label) == false)
            && (((HostNameRules.IsLetter(label[0x0]) == true) || (HostNameRules.IsDigit(label[0x0]) == true)))
            && (((((label.Length >= 0x3) && (label.Length <= 0x3F))
                    && (label[(label.Length - 0x1)] != '-'))
                && (label.Contains("--") == false))
                && (label.ToLower() == label)))
        {
            char[] characters = label.ToCharArray();
            for (int index = 0; index < characters.Length; index++)
            {
                char character = characters[index];
                if ((HostNameRules.IsLetter(character) == false)
                    && (HostNameRules.IsDigit(character) == false)
                    && (character != '-'))
                {
                    return false;
                }
            }
            return true;
        }
        return false;
    }
}
