/*
 * Checks storage bucket names against length, edge-character, case and character-set rules.
 * ValidateName runs its checks in a fixed order and returns the first failing BucketNameError,
 * which GetErrorMessage turns into localized text. IsValidName is a separate yes-or-no check with
 * different rules: it rejects dots and its own substring, checks the last character only for a
 * hyphen, and has no IP-address check.
 */
using System;
using System.Linq;

public class BucketNameValidator
{
    /// <summary>
    /// Plain ASCII range test, so digits from other scripts that Char.IsDigit would accept return
    /// false here.
    /// </summary>
    private static Boolean IsDigit(Char value)
    {
        return value >= '0' && value <= '9';
    }

    /// <summary>
    /// Accepts both ASCII cases; uppercase is rejected later by the lowercase check, not here.
    /// </summary>
    private static Boolean IsLetter(Char value)
    {
        return (value >= 'a' && value <= 'z') || (value >= 'A' && value <= 'Z');
    }

    public static BucketNameError ValidateName(String name)
    {
        // Null and empty also fail as a length error, so the indexing below always has at least
        // three characters to read.
        if
        (
            String.IsNullOrEmpty(name) ||
            name.Length < 3 ||
            name.Length > 63
        )
        {
            return BucketNameError.InvalidLength;
        }

        // The first and the last character have to be a letter or a digit.
        if (!IsLetter(name[0]) && !IsDigit(name[0]))
        {
            return BucketNameError.InvalidStart;
        }

        if (!IsLetter(name[name.Length - 1]) && !IsDigit(name[name.Length - 1]))
        {
            return BucketNameError.InvalidEnd;
        }

        // A name fails if either localized substring appears anywhere in it, not just at the
        // edges.
        if (name.Contains(LocalizedText.bh(56254)) || name.Contains(LocalizedText.bh(56241)))
        {
            return BucketNameError.MissingRequiredPart;
        }

        // Because IsLetter accepts uppercase, a name like "Abc" passes the start and end checks
        // and fails here with NotLowercase.
        if (name.ToLower() != name)
        {
            return BucketNameError.NotLowercase;
        }

        var hasNonDigit = false;

        var dots = 0; // Dots counter.

        var chars = name.ToCharArray();

        // Digits fall straight through, dots are counted, letters and hyphens mark the name as not
        // purely numeric, and any other character stops the scan with InvalidCharacter.
        for (Int32 index = 0; index < chars.Length; index++)
        {
            var current = chars[index];

            if (IsLetter(current))
            {
                hasNonDigit = true;
                continue;
            }

            if (!IsDigit(current))
            {
                if (current == '.')
                {
                    dots += 1;
                }
                else if (current == '-')
                {
                    hasNonDigit = true;
                    continue;
                }
                else
                {
                    return BucketNameError.InvalidCharacter;
                }
            }
        }

        if (!hasNonDigit && dots == 3)
        {
            return BucketNameError.IpAddressFormat;
        }

        return BucketNameError.Valid;
    }

    public static Boolean IsValidName(String name)
    {
        if
        (
            String.IsNullOrEmpty(name) ||
            name.Length < 3 ||
            name.Length > 63
        )
        {
            return false;
        }

        if (!IsLetter(name[0]) && !IsDigit(name[0]))
        {
            return false;
        }

        // Unlike ValidateName, the last character is only tested for a hyphen; other bad endings
        // fail in the character loop below.
        if (name[name.Length - 1] == '-')
        {
            return false;
        }

        if (name.Contains(LocalizedText.bh(56315)))
        {
            return false;
        }

        if (name.ToLower() != name)
        {
            return false;
        }

        var chars = name.ToCharArray();

        for (Int32 index = 0; index < chars.Length; index++)
        {
            var current = chars[index];

            if (!(IsLetter(current) || IsDigit(current) || current == '-'))
            {
                return false;
            }
        }

        return true;
    }

    public enum BucketNameError
    {
        Valid, // OK
        InvalidCharacter,
        InvalidStart, // Invalid first char
        InvalidLength, // Invalid length
        IpAddressFormat, // IP
        InvalidEnd,
        MissingRequiredPart,
        NotLowercase, // Should not contain uppercase chars
    }

    /// <summary>
    /// Any enum value without a branch, including Valid, yields null.
    /// </summary>
    public static String GetErrorMessage(BucketNameError error)
    {
        if (BucketNameError.InvalidCharacter == error)
        {
            return LocalizedText.bh(56086);
        }

        if (BucketNameError.MissingRequiredPart == error)
        {
            return LocalizedText.bh(56191);
        }

        if (BucketNameError.InvalidEnd == error)
        {
            return LocalizedText.bh(55979);
        }

        if (BucketNameError.IpAddressFormat == error)
        {
            return LocalizedText.bh(56002);
        }

        if (BucketNameError.InvalidStart == error)
        {
            return LocalizedText.bh(55919);
        }

        if (BucketNameError.InvalidLength == error)
        {
            return LocalizedText.bh(58814);
        }

        if (BucketNameError.NotLowercase == error)
        {
            return LocalizedText.bh(58823);
        }

        return null;
    }
}
