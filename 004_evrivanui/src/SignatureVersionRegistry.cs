using System;
using System.Collections.Generic;

public class SignatureVersionRegistry : gb<fa>
{
    public static SignatureVersionRegistry Instance
    {
        get { return instance.Value; }
    }

    private static readonly Lazy<SignatureVersionRegistry> instance = new Lazy<SignatureVersionRegistry>(() => new SignatureVersionRegistry());

    /// <summary>
    /// Maps fa.b and fa.c to their text forms; fa.d is passed to the base as the value for anything
    /// else.
    /// </summary>
    private SignatureVersionRegistry() : base(new Dictionary<fa, String>(){{ fa.b, LocalizedText.bh(56264) }, { fa.c, LocalizedText.bh(55867) }}, fa.d, null)
    {
    }
}
