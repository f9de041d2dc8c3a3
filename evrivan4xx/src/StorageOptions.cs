using System.Text;
using System.Xml;
using evrivan_lib;

/// <summary>
/// Options parsed from an XML string, where all four children are required.
/// </summary>
internal sealed class StorageOptions
{
    public StorageClass Storage;

    public bool Encrypted;

    public bool Compressed;

    public bool Deduplicated;

    public string ToXml()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(StringTable.bi(13785));
        stringBuilder.AppendFormat(StringTable.bi(13800), StringTable.bi(13799), Encrypted);
        stringBuilder.AppendFormat(StringTable.bi(13800), StringTable.bi(13817), Compressed);
        // The storage class is written by its name from the label lookup, not its numeric value,
        // so output round-trips through FromXml.
        stringBuilder.AppendFormat(StringTable.bi(13800), StringTable.bi(13599), FileInfoLabels.Lookup[Storage]);
        stringBuilder.AppendFormat(StringTable.bi(13800), StringTable.bi(13610), Deduplicated);
        stringBuilder.Append(StringTable.bi(13619));
        return stringBuilder.ToString();
    }

    public static StorageOptions FromXml(string xml)
    {
        XmlElement rootElement = XmlSettingsDocument.Create(xml).RootElement;
        StorageOptions storageOptions = new StorageOptions();
        // Unlike the other readers here, a missing child throws NullReferenceException, and
        // bool.Parse accepts only "True" or "False" in any case, ignoring surrounding whitespace.
        storageOptions.Storage = FileInfoLabels.Lookup[rootElement[StringTable.bi(13635)].InnerText];
        storageOptions.Encrypted = bool.Parse(rootElement[StringTable.bi(13637)].InnerText);
        storageOptions.Compressed = bool.Parse(rootElement[StringTable.bi(13639)].InnerText);
        storageOptions.Deduplicated = bool.Parse(rootElement[StringTable.bi(13036)].InnerText);
        return storageOptions;
    }

    public override bool Equals(object other)
    {
        if (other == null)
        {
            return false;
        }
        if ((object)this == other)
        {
            return true;
        }
        if (other.GetType() != GetType())
        {
            return false;
        }
        return FieldsEqual((StorageOptions)other);
    }

    /// <summary>
    /// Storage is compared first; the boolean fields are checked only when the storage classes
    /// match.
    /// </summary>
    private bool FieldsEqual(StorageOptions other)
    {
        if (Storage == other.Storage)
        {
            if (Encrypted != other.Encrypted)
            {
                return false;
            }
            if (Compressed != other.Compressed)
            {
                return false;
            }
            return Deduplicated == other.Deduplicated;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // Same FNV-style chain as Endpoint, over four fields in field order; equal objects give
        // equal hashes because the same fields drive Equals.
        return (((((unchecked((-2128831035 * 16777619) ^ ((object)Storage != null ? Storage.GetHashCode() : 0)) * 16777619) ^ Encrypted.GetHashCode()) * 16777619) ^ Compressed.GetHashCode()) * 16777619) ^ Deduplicated.GetHashCode();
    }
}
