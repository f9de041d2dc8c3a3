/*
 * One lazily created, shared lookup that pairs S3AddressingModel values with localized text forms.
 */
using System;
using System.Collections.Generic;

using evrivan_lib;

internal class S3AddressingStyle : TypedLookup<S3AddressingModel>
{
    // .NET guarantees thread safety for static initialization
    // https://msdn.microsoft.com/en-us/library/system.lazy(v=vs.110).aspx#ThreadSafety
    public static S3AddressingStyle Instance
    {
        get { return instance.Value; }
    }

    private static readonly Lazy<S3AddressingStyle> instance = new Lazy<S3AddressingStyle>(() => new S3AddressingStyle());

    /// <summary>
    /// Only Path and VirtualHost get text entries; Unknown is passed to the base alongside them,
    /// the same pattern SignatureVersionRegistry uses.
    /// </summary>
    private S3AddressingStyle() : base(new Dictionary<S3AddressingModel, String>(){{ S3AddressingModel.Path, LocalizedText.bh(55319) }, { S3AddressingModel.VirtualHost, LocalizedText.bh(55331) }},
        S3AddressingModel.Unknown, null)
    {
    }
}
