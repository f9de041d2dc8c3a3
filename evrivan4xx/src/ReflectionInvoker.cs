using System;
using System.Reflection;
using System.Text;
using System.Xml;

/// <summary>
/// Each wrapper packs its parameters into an object array in declaration order and casts what
/// TypeInitializer.cb returns. That cast throws if the returned type differs.
/// </summary>
internal static class ReflectionInvoker
{
    public static String InvokeFourArgs(String first, String second, String third, String fourth)
    {
        Object[] args = new Object[]
        {
            first,
            second,
            third,
            fourth
        };
        return (String)TypeInitializer.cb(5847184, null, null, args);
    }

    public static String InvokeThreeArgs(String first, String second, String third)
    {
        Object[] args = new Object[]
        {
            first,
            second,
            third
        };
        return (String)TypeInitializer.cb(5847500, null, null, args);
    }

    public static String[] InvokeWithMethodInfo(String first, String second, String[] values)
    {
        Object[] args = new Object[]
        {
            first,
            second,
            values
        };
        return (String[])TypeInitializer.cb(5834348, MethodBase.GetMethodFromHandle(MethodBase.GetCurrentMethod().MethodHandle, typeof(ReflectionInvoker).TypeHandle), null, args);
    }

    private static String InvokeSingleA(String value)
    {
        Object[] args = new Object[]
        {
            value
        };
        return (String)TypeInitializer.cb(5834252, null, null, args);
    }

    private static String InvokeSingleB(String value)
    {
        Object[] args = new Object[]
        {
            value
        };
        return (String)TypeInitializer.cb(5834696, null, null, args);
    }

    private static String InvokeSingleC(String value)
    {
        Object[] args = new Object[]
        {
            value
        };
        return (String)TypeInitializer.cb(5834580, null, null, args);
    }

    [System.Serializable]
    private sealed class StringFilters
    {
        public static readonly ReflectionInvoker.StringFilters Shared;
        public static System.Func<String, Boolean> Predicate;
        public static System.Func<String, String> TransformFunc;

        static StringFilters()
        {
            TypeInitializer.cb(5834549, null, null, null);
        }

        public StringFilters()
        {
        }

        internal Boolean Test(String value)
        {
            Object[] args = new Object[]
            {
                value
            };
            return (Boolean)TypeInitializer.cb(5834516, null, this, args);
        }

        internal String Transform(String value)
        {
            Object[] args = new Object[]
            {
                value
            };
            return (String)TypeInitializer.cb(5833979, null, this, args);
        }
    }

    private sealed class ResolverEntry
    {
        public String Source;
        public String Target;

        public ResolverEntry()
        {
        }

        internal String Resolve(String value)
        {
            Object[] args = new Object[]
            {
                value
            };
            return (String)TypeInitializer.cb(5833897, null, this, args);
        }
    }
}

/// <summary>
/// All public fields start non-null: empty strings and zero-length arrays. Consumers can read them
/// without null checks.
/// </summary>
internal sealed class XmlEntry
{
    private static readonly UTF8Encoding utf8;
    private static readonly String key1;
    public long Timestamp;
    private static readonly String key2;
    private static readonly String key3;
    private static readonly String key4;
    private static readonly String key5;
    private static readonly String key6;
    private static readonly String key7;
    private static readonly String key8;
    private static readonly String key9;
    private static readonly String key10;
    private static readonly String key11;
    private static readonly String key12;
    private static readonly String key13;
    private static readonly String key14;
    public String Name = String.Empty;
    public String Title = String.Empty;
    public String[] Aliases = new String[0];
    public String Path = String.Empty;
    public String[] Dependencies = new String[0];
    public String Category = String.Empty;
    public String Author = String.Empty;
    /// <summary>
    /// A default of 1 applies when no value is assigned.
    /// </summary>
    public int Priority = 1;
    public String Url = String.Empty;
    public String Notes = String.Empty;

    /// <summary>
    /// The private constructor means instances come only from Create or Parse.
    /// </summary>
    private XmlEntry()
    {
    }

    public static XmlEntry Create(String value, int number)
    {
        Object[] args = new Object[]
        {
            value,
            number
        };
        return (XmlEntry)TypeInitializer.cb(5834122, null, null, args);
    }

    public static XmlEntry Parse(String value)
    {
        Object[] args = new Object[]
        {
            value
        };
        // Like Crc64Validator.Validate and InvokeWithMethodInfo, this call also passes the current
        // method's MethodBase alongside the arguments.
        return (XmlEntry)TypeInitializer.cb(5833001, MethodBase.GetMethodFromHandle(MethodBase.GetCurrentMethod().MethodHandle, typeof(XmlEntry).TypeHandle), null, args);
    }

    static XmlEntry()
    {
        TypeInitializer.cb(5835946, null, null, null);
    }

    [System.Serializable]
    private sealed class XmlSelectors
    {
        public static readonly XmlEntry.XmlSelectors Instance;
        public static System.Func<XmlNode, String> NameSelector;
        public static System.Func<XmlNode, String> ValueSelector;

        static XmlSelectors()
        {
            TypeInitializer.cb(5835915, null, null, null);
        }

        public XmlSelectors()
        {
        }

        internal String SelectName(XmlNode node)
        {
            Object[] args = new Object[]
            {
                node
            };
            return (String)TypeInitializer.cb(5835881, null, this, args);
        }

        internal String SelectValue(XmlNode node)
        {
            Object[] args = new Object[]
            {
                node
            };
            return (String)TypeInitializer.cb(5835895, null, this, args);
        }
    }
}
