using System.Xml;

/// <summary>
/// One configuration entry read from XML. Equality and hashing are by value over Enabled, Name,
/// Description and Endpoint.
/// </summary>
internal sealed class ConfigEntry
{
    /// <summary>
    /// name
    /// </summary>
    public string Name
    {
        get
        {
            return name;
        }
        set
        {
            string newName;
            // Null or empty input is replaced by a fixed fallback, so the name is never null after
            // assignment.
            if (string.IsNullOrEmpty(value))
            {
                newName = StringTable.bi(15699);
            }
            else
            {
                newName = value;
            }
            name = newName;
        }
    }

    /// <summary>
    /// content
    /// </summary>
    public string Description
    {
        get
        {
            return description;
        }
        set
        {
            string newDescription;
            // The description uses the same rule as the name: empty or null becomes a fixed
            // fallback.
            if (string.IsNullOrEmpty(value))
            {
                newDescription = StringTable.bi(15737);
            }
            else
            {
                newDescription = value;
            }
            description = newDescription;
        }
    }

    /// <summary>
    /// type
    /// </summary>
    public Endpoint Endpoint
    {
        get
        {
            return endpoint;
        }
        private set
        {
            endpoint = value;
        }
    }

    public static ConfigEntry FromXml(XmlNode node)
    {
        // Every child element must be present. A missing one makes the indexer return null and
        // throws NullReferenceException. Enabled must be "true" or "false" in any case, otherwise
        // bool.Parse throws.
        return new ConfigEntry
        {
            Name = node[StringTable.bi(15595)].InnerText,
            Description = node[StringTable.bi(15608)].InnerText,
            Endpoint = Endpoint.FromXml(node[StringTable.bi(15600)].ChildNodes[0]),
            Enabled = bool.Parse(node[StringTable.bi(15604)].InnerText)
        };
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        if (obj.GetType() != GetType())
        {
            return false;
        }

        return EqualsCore((ConfigEntry)obj);
    }

    private bool EqualsCore(ConfigEntry other)
    {
        if (Enabled == other.Enabled)
        {
            if (Name == other.Name)
            {
                if (Description == other.Description)
                {
                    // Endpoint is compared with ==, so the result depends on how Endpoint defines
                    // that operator.
                    return Endpoint == other.Endpoint;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// hash
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode()
    {
        // This is a FNV-style combination of the same four fields used by Equals, so equal entries
        // hash equally.
        return (((unchecked(-2128831035 * 16777619) ^ Enabled.GetHashCode()) * 16777619 ^ ((Name != null) ? Name.GetHashCode() : 0)) * 16777619 ^ ((Description != null) ? Description.GetHashCode() : 0)) * 16777619 ^ ((!ReferenceEquals(Endpoint, null)) ? Endpoint.GetHashCode() : 0);
    }

    /// <summary>
    /// status
    /// </summary>
    public bool Enabled = true;
    /// <summary>
    /// name
    /// </summary>
    private string name = StringTable.bi(15376);
    /// <summary>
    /// content
    /// </summary>
    private string description = StringTable.bi(15376);
    /// <summary>
    /// type
    /// </summary>
    private Endpoint endpoint = new Endpoint();
}
