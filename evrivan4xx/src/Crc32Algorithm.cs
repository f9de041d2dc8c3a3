using System.Security.Cryptography;

internal abstract class Crc32Algorithm : HashAlgorithm
{
  private readonly uint[] table = new uint[256];
  /// <summary>
  /// Equal to uint.MaxValue, the standard CRC-32 starting register.
  /// </summary>
  private uint value = uint.MaxValue;

  protected Crc32Algorithm(uint poly)
  {
    HashSizeValue = 32;
    BuildTable(poly);
  }

  private void BuildTable(uint poly)
  {
    for (uint index = 0U; index < 256U; index++)
    {
      var entry = index;
      for (var bit = 0; bit < 8; bit++)
      {
        // Reflected table: shifting right handles the low bit first, so poly must be given
        // bit-reversed.
        entry = (entry & 1U) != 0U ? entry >> 1 ^ poly : entry >> 1;
      }
      table[index] = entry;
    }
  }

  public override void Initialize()
  {
    value = uint.MaxValue;
  }

  protected override void HashCore(byte[] array, int ibStart, int cbSize)
  {
    for (var index = ibStart; index < ibStart + cbSize; index++)
    {
      // Table-driven step; value must be reset by Initialize between messages.
      value = value >> 8 ^ table[(array[index] ^ value) & 255U];
    }
  }

  protected override byte[] HashFinal()
  {
    // The final inversion gives the standard CRC; bytes are emitted big-endian, most significant
    // first.
    var crc = ~value;
    var hash = new byte[4];
    hash[0] = (byte)((crc >> 24) & 255U);
    hash[1] = (byte)((crc >> 16) & 255U);
    hash[2] = (byte)((crc >> 8) & 255U);
    hash[3] = (byte)(crc & 255U);
    HashValue = hash;
    return hash;
  }
}
