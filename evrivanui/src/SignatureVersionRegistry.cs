using System;
using System.Collections.Generic;

internal class SignatureVersionRegistry : TypedLookup<evrivan_lib.SignatureVersion>
{
    public static SignatureVersionRegistry Instance
    {
        get { return instance.Value; }
    }

    private static readonly Lazy<SignatureVersionRegistry> instance = new Lazy<SignatureVersionRegistry>(() => new SignatureVersionRegistry());

    /// <summary>
    /// Maps V2 and V4 to their text forms; Unknown is passed to the base as the value for anything
    /// else.
    /// </summary>
    private SignatureVersionRegistry() : base(new Dictionary<evrivan_lib.SignatureVersion, String>(){{ evrivan_lib.SignatureVersion.V2, LocalizedText.bh(56264) }, { evrivan_lib.SignatureVersion.V4, LocalizedText.bh(55867) }}, evrivan_lib.SignatureVersion.Unknown, null)
    {
    }
}
