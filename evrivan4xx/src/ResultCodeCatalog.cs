using System.Collections.Generic;

internal sealed class ResultCodeCatalog : TypedLookup<int>
{
  public readonly static ResultCodeCatalog Instance;

  /// <summary>
  /// Unknown codes map to -1, shown as "NoCode".
  /// </summary>
  public ResultCodeCatalog() : base(new Dictionary<int, string>() { { 0, "Code0" }, { 1, "Code1" }, { 2, "Code2" }, { 3, "Code3" }, { 4, "Code4" }, { 5, "Code5" }, { 6, "Code6" }, { 7, "Code7" }, { -1, "NoCode" } }, -1, "NoCode")
  {
  }

  static ResultCodeCatalog()
  {
    // A single shared instance is built at type initialization.
    Instance = new ResultCodeCatalog();
  }
}
internal sealed class Crc32Standard : Crc32Algorithm
{
  /// <summary>
  /// Reflected form of the common CRC-32 polynomial.
  /// </summary>
  public Crc32Standard() : base(3988292384U)
  {
  }
}
internal sealed class Crc32Castagnoli : Crc32Algorithm
{
  /// <summary>
  /// Reflected form of the Castagnoli polynomial used by CRC-32C.
  /// </summary>
  public Crc32Castagnoli() : base(2197175160U)
  {
  }
}
