using System.Xml;

/// <summary>
/// Two endpoints are equal when both Host and Domain match by ordinal string comparison.
/// </summary>
internal sealed class Endpoint
{
    public string Host = string.Empty;

    public string Domain = string.Empty;

    public Endpoint()
    {
    }

    public static Endpoint FromXml(XmlNode node)
    {
        Endpoint endpoint = new Endpoint();
        if (node[StringTable.bi(13699)] != null)
        {
            endpoint.Host = node[StringTable.bi(13699)].InnerText;
        }
        if (node[StringTable.bi(13703)] != null)
        {
            endpoint.Domain = node[StringTable.bi(13703)].InnerText;
        }
        return endpoint;
    }

    public override bool Equals(object other)
    {
        if (other == null)
        {
            return false;
        }
        // Checking reference identity first skips the field comparison when an object is compared
        // with itself.
        if ((object)this == other)
        {
            return true;
        }
        // Exact type match is required, so subclass instances never compare equal to this type.
        if (other.GetType() != GetType())
        {
            return false;
        }
        return FieldsEqual((Endpoint)other);
    }

    public bool IsEqualTo(Endpoint other)
    {
        if ((object)other == null)
        {
            return false;
        }
        if ((object)this == other)
        {
            return true;
        }
        return FieldsEqual(other);
    }

    private bool FieldsEqual(Endpoint other)
    {
        if (Host == other.Host)
        {
            return Domain == other.Domain;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // FNV-style hash: start from the offset basis, then for each field multiply by the prime
        // 16777619 and XOR in the field's hash; null fields add 0. Overflow wraps because of
        // unchecked.
        return (unchecked((-2128831035 * 16777619) ^ (Host != null ? Host.GetHashCode() : 0)) * 16777619) ^ (Domain != null ? Domain.GetHashCode() : 0);
    }

    public static bool operator ==(Endpoint left, Endpoint right)
    {
        // Casting to object avoids recursing into this operator; two nulls are equal, and one null
        // with one non-null is not.
        if ((object)left != null)
        {
            return left.IsEqualTo(right);
        }
        return (object)right == null;
    }

    public static bool operator !=(Endpoint left, Endpoint right)
    {
        return !(left == right);
    }
}
