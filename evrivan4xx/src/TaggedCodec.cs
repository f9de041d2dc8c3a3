using System;
using System.Linq;
using System.Text;

/// <summary>
/// Encodes text with a leading tag byte and decodes it back
/// </summary>
internal class TaggedCodec
{
    protected static readonly string DefaultName = StringTable.bi(9925);
    protected static readonly byte TagC = 0;
    protected static readonly byte TagD = 1;
    protected static readonly byte TagE = 2;
    protected static readonly byte TagF = 5;
    protected static readonly byte TagG = 6;
    protected static readonly byte TagH = 7;
    protected static readonly byte TagI = 8;
    protected static readonly byte TagJ = 9;
    protected static readonly byte TagK = 10;
    protected static readonly byte TagL = 11;
    protected static readonly byte TagM = 12;
    protected static readonly byte TagN = 13;
    protected static readonly byte TagO = 100;
    protected static readonly byte TagP = 101;
    protected static readonly byte TagQ = 112;
    protected static readonly byte TagR = 113;
    protected static readonly byte TagS = 114;
    protected static readonly byte TagT = 115;
    protected static readonly byte TagU = 116;
    protected static readonly byte TagV = 117;
    protected static readonly byte TagW = 118;
    protected static readonly byte TagX = 119;
    protected static readonly byte TagY = 120;
    protected static readonly byte TagZ = 121;
    protected static readonly byte TagAa = 122;
    protected static readonly byte TagAb = 123;
    protected static readonly byte TagAc = 124;
    protected static readonly byte TagAd = 127;
    protected static readonly byte TagAe = 128;
    protected static readonly byte TagAf = 129;
    protected static readonly byte TagAg = 130;
    protected static readonly byte TagAh = 131;
    protected static readonly byte TagAi = 132;
    protected static readonly byte TagAj = 133;
    protected static readonly byte TagAk = 134;
    protected static readonly byte TagAl = 135;
    protected static readonly byte TagAm = 136;
    protected static readonly byte TagAn = 137;
    protected static readonly byte TagAo = 138;
    protected static readonly byte TagAp = 139;
    protected static readonly byte TagAq = 140;
    protected static readonly byte TagAr = 141;
    protected static readonly byte TagAs = 142;
    protected static readonly byte TagAt = 143;
    protected static readonly byte TagAu = 144;
    protected static readonly byte TagAv = 145;
    protected static readonly byte TagAw = 146;
    protected static readonly byte TagAx = 147;
    protected static readonly byte TagAy = 148;
    protected static readonly byte TagAz = 151;
    protected static readonly byte TagBa = 152;
    protected static readonly byte TagBb = 153;
    protected static readonly byte TagBc = 154;
    protected static readonly byte TagBd = 155;
    protected static readonly byte TagBe = 156;
    protected static readonly byte TagBf = 255;

    /// <summary>
    /// Build a byte array of the tag followed by the UTF-8 bytes of the text
    /// </summary>
    protected static byte[] EncodeWithTag(byte tag, string text)
    {
        // Null and empty text both encode to the tag byte alone, so decoding gives an empty
        // string, not null.
        if (string.IsNullOrEmpty(text))
            return new byte[] { tag };
        // Text is encoded as UTF-8 without a byte order mark.
        byte[] textBytes = new UTF8Encoding().GetBytes(text);
        byte[] result = new byte[textBytes.Length + 1];
        result[0] = tag;
        // The text bytes follow the tag. For example tag 5 with "ab" gives the bytes 5, 97, 98.
        Array.Copy(textBytes, 0, result, 1, textBytes.Length);
        return result;
    }

    /// <summary>
    /// Split a payload into its leading tag and UTF-8 text
    /// </summary>
    protected static bool TryDecodeTag(PayloadEventArgs args, out byte tag, out string text)
    {
        // On failure the outputs are still set: TagC and an empty string.
        tag = TagC;
        text = string.Empty;
        // A null or empty payload has no tag and returns false. A single byte decodes to its tag
        // with empty text.
        if (args.Payload == null || args.Payload.Length < 1)
            return false;
        tag = args.Payload[0];
        text = new UTF8Encoding().GetString(args.Payload.Skip(1).ToArray());
        return true;
    }
}
