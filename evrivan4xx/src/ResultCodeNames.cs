using System.Collections.Generic;

internal sealed class ResultCodeNames : TypedLookup<int>
{
  /// <summary>
  /// Code 0 shows the caller's title and -1 marks retiring; 5 is passed to the base, whose meaning
  /// the base defines.
  /// </summary>
  public ResultCodeNames(string titleText) : base(new Dictionary<int, string>() { { 0, titleText }, { 1, "MANUAL" }, { 2, "HTTPS" }, { 3, "P2P" }, { 4, "BITTORRENT" }, { 5, "HTTPSVIAPROXY" }, { 6, "HTTPACCELERATOR" }, { 7, "HTTPACCELERATORDYNAMIC" }, { -1, "<Pages to retire>" } }, 5, null)
  {
  }
}
