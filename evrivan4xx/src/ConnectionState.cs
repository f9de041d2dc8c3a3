using System.Security;
using System.Xml;
using System.Text;
using System.Linq;
using System;


/// <summary>
/// Holds the config file path and server address. Each one falls back from an explicit value to
/// environment variables, and the pair is stored as base64-encoded XML.
/// </summary>
internal class ConnectionState : SettingsBase
{
    public override int Version
    {
        get { return 6; }
    }

    private string _configPath;

    public string ConfigPath
    {
        set
        {
            _configPath = value;
            // Assigning the path stamps the current time, which rarely equals the file's write
            // time, so IsStale will usually report true afterwards.
            _settingTime = DateTime.Now;
        }
        get {
            // The explicit value wins, then the first environment variable, then the second. The
            // result can be null if none of them is set.
            if (!String.IsNullOrEmpty(_configPath))
                return _configPath;

            string envConfigPath = Environment.GetEnvironmentVariable(StringTable.Get(30902));
            if (!String.IsNullOrEmpty(envConfigPath))
                return envConfigPath;

            return Environment.GetEnvironmentVariable(StringTable.Get(18951));
        }

    }

    public string ServerAddressOverride;
    public string ServerAddress
    {
        set
        {
            // Like ConfigPath, assigning the address restamps _settingTime.
            ServerAddressOverride = value;
            _settingTime = DateTime.Now;
        }
        get {
            if (!String.IsNullOrEmpty(ServerAddressOverride))
                return ServerAddressOverride;

            if (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable(StringTable.Get(19047))))
                return Environment.GetEnvironmentVariable(StringTable.Get(19047));

            return StringTable.Get(18507);
        }
    }

    protected override string SerializeState()
    {
        StringBuilder sb = new StringBuilder();

        sb.AppendFormat(StringTable.Get(18066), EncodingType);
        // Values are escaped so that characters such as < or & in a path or address keep the XML
        // well formed.
        sb.AppendFormat(StringTable.Get(18090), CONFIG_PATH, SecurityElement.Escape(ConfigPath));
        sb.AppendFormat(StringTable.Get(18090), SERVER_ADDRESS, SecurityElement.Escape(ServerAddress));
        sb.AppendFormat(StringTable.Get(17906), EncodingType);

        // The state is UTF-8 text encoded as base64. LoadState reverses exactly this encoding.
        return Convert.ToBase64String(new UTF8Encoding().GetBytes(sb.ToString()));
    }

    public override string Describe(bool detailed)
    {
        return StringTable.Get(17733) + ConfigPath + StringTable.Get(17544) + ServerAddress;
    }

    protected override void LoadState(string body)
    {
        // An empty body leaves the current values untouched.
        if (String.IsNullOrEmpty(body))
            return;

        XmlElement root = XmlSettingsDocument.Create(new UTF8Encoding().GetString(Convert.FromBase64String(body))).RootElement;

        // A missing element keeps the current value. Present elements go through the setters,
        // which also restamp _settingTime.
        if (root[CONFIG_PATH] != null)
            ConfigPath = root[CONFIG_PATH].InnerText;

        if (root[SERVER_ADDRESS] != null)
            this.ServerAddress = root[SERVER_ADDRESS].InnerText;
    }

    protected override bool IsStale
    {
        // Any difference in write time, earlier or later, counts as stale.
        get { return PathUtils.GetLastWriteTime(ConfigPath) != _settingTime; }
    }

    protected override void LoadSettings()
    {
        string confToken;

        IniReader reader = new IniReader(ConfigPath);

        // The values are cleared before the lookup, so a failed section lookup leaves them null
        // rather than holding the previous file's data.
        _settingTime = PathUtils.GetLastWriteTime(ConfigPath);
        ServerToken = null;
        ServerPublicKey = null;
        ServerPath = null;

        if (!ExtractLocalTokens(reader, out confToken))
        {
            AppLogger.LogWarning(StringTable.Get(17577) + ServerAddress + StringTable.Get(17123) + ConfigPath);
            return;
        }

        ServerToken = reader.GetValue(confToken, StringTable.Get(17145));
        if (string.IsNullOrEmpty(ServerToken))
            AppLogger.LogWarning(StringTable.Get(16907) + ConfigPath);

        ServerPublicKey = reader.GetValue(confToken, StringTable.Get(16968));
        if (string.IsNullOrEmpty(ServerPublicKey))
            AppLogger.LogWarning(StringTable.Get(16990) + ConfigPath);

        // If the first key is empty, a second key is used as the fallback.
        ServerPath = reader.GetValue(confToken, StringTable.Get(16815));
        if (String.IsNullOrEmpty(ServerPath))
            ServerPath = reader.GetValue(confToken, StringTable.Get(12424));
    }

    private bool ExtractLocalTokens(IniReader reader, out string confToken)
    {
        confToken = null;

        string[] sections = reader.Sections;
        if (!sections.Any())
            return false;

        // The section named with the prefix plus the address is preferred. The bare address is
        // tried only when the prefixed one is absent.
        confToken = StringTable.Get(12528) + ServerAddress;
        if (!sections.Contains(confToken))
            confToken = ServerAddress;

        if (!sections.Contains(confToken))
        {
            AppLogger.LogWarning(StringTable.Get(12310) + ServerAddress + StringTable.Get(12174) + ConfigPath);
            confToken = null;
            return false;
        }

        return true;
    }

    private DateTime _settingTime = DateTime.MinValue;

    private static readonly string EncodingType = StringTable.Get(12196);
    private static readonly string CONFIG_PATH = StringTable.Get(12216);
    private static readonly string SERVER_ADDRESS = StringTable.Get(12282);
}
