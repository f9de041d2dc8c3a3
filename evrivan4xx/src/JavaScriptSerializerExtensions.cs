using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

/// <summary>
/// Resolves every type id to a plain string-keyed dictionary, so typed JSON payloads still
/// deserialize as generic dictionaries.
/// </summary>
internal sealed class DictionaryTypeResolver : JavaScriptTypeResolver
{
  public string LastResolvedType = string.Empty;

  public override Type ResolveType(string id)
  {
    // Keeps the last id seen so callers can tell which type the payload named.
    LastResolvedType = id;
    return typeof(Dictionary<string, object>);
  }

  public override string ResolveTypeId(Type type)
  {
    // This resolver only reads; serializing through it always throws.
    throw new NotImplementedException($"Serialization is not supported for type {type}.");
  }
}

internal static class JavaScriptSerializerExtensions
{
  public static Dictionary<string, object> DeserializeDictionary(this JavaScriptSerializer serializer, string jsonText)
  {
    // Returns null instead of throwing when the JSON root is not an object, such as an array or a
    // number.
    return serializer.DeserializeObject(jsonText) as Dictionary<string, object>;
  }
}
