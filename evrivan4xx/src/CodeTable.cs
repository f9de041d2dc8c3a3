using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Xml;

/// <summary>
/// Lists a bucket's keys under a prefix (S3 ListObjects), page by page into Pages. A page holds up
/// to maxKeys items (0: the server's page size); at most maxPages pages are read (0: all). With
/// useDelimiter the listing stops at "/": below a folder form prefix ("a/") the items are the
/// folder's direct children and its subfolders come back as placeholders; a plain prefix ("a")
/// gives the key itself and its folder form, as ResolveEntry asks.
/// </summary>
internal sealed class CodeTable : ClientBase
{
    private const string S3Namespace = "http://s3.amazonaws.com/doc/2006-03-01/";

    private readonly string marker;

    private readonly int maxKeys;

    private readonly int maxPages;

    private readonly bool useDelimiter;

    /// <summary>
    /// The prefix listed, which the items are relative to.
    /// </summary>
    public string Prefix;

    public FolderListing[] Pages = new FolderListing[0];

    /// <summary>
    /// What a failed listing shows: the S3 error code, or the failure's message.
    /// </summary>
    public string ErrorText;

    public CodeTable(ClientCredentials credentials, StorageOptions options, string bucket, string prefix, string marker, int maxKeys, int maxPages, bool useDelimiter) : base(credentials, options)
    {
        Bucket = bucket;
        Key = string.Empty;
        Prefix = prefix ?? string.Empty;
        this.marker = marker;
        this.maxKeys = maxKeys;
        this.maxPages = maxPages;
        this.useDelimiter = useDelimiter;
    }

    public override void Execute()
    {
        if (IsCancelled)
        {
            return;
        }
        try
        {
            List<FolderListing> pages = new List<FolderListing>();
            string next = marker;
            bool truncated = true;
            while (truncated && (maxPages == 0 || pages.Count < maxPages))
            {
                Prepare();
                AddQueryValue("prefix", Prefix);
                if (!string.IsNullOrEmpty(next))
                {
                    AddQueryValue("marker", next);
                }
                if (maxKeys > 0)
                {
                    AddQueryValue("max-keys", maxKeys.ToString(CultureInfo.InvariantCulture));
                }
                if (useDelimiter)
                {
                    AddQueryValue("delimiter", PathNormalizer.Separator);
                }
                XmlDocument document = new XmlDocument();
                using (HttpWebResponse response = GetResponse(CreateRequest(Method, null)))
                using (Stream body = response.GetResponseStream())
                {
                    document.Load(body);
                }
                pages.Add(ReadPage(document, out truncated, out next));
            }
            Pages = pages.ToArray();
            LogDebug("Listed " + Bucket + "/" + Prefix + ": " + Pages.Length + " page(s)");
        }
        catch (Exception e)
        {
            ErrorText = ErrorCode ?? e.Message;
            throw;
        }
    }

    /// <summary>
    /// One ListBucketResult; the next page starts after NextMarker, or after the page's last key.
    /// </summary>
    private static FolderListing ReadPage(XmlDocument document, out bool truncated, out string next)
    {
        XmlNamespaceManager names = new XmlNamespaceManager(document.NameTable);
        names.AddNamespace("s3", S3Namespace);
        XmlElement root = document.DocumentElement;
        List<FileItem> items = new List<FileItem>();
        foreach (XmlNode content in root.SelectNodes("s3:Contents", names))
        {
            XmlNode storageClass = content.SelectSingleNode("s3:StorageClass", names);
            items.Add(new FileItem()
            {
                Name = content.SelectSingleNode("s3:Key", names).InnerText,
                Size = long.Parse(content.SelectSingleNode("s3:Size", names).InnerText, CultureInfo.InvariantCulture),
                Modified = DateTime.Parse(content.SelectSingleNode("s3:LastModified", names).InnerText, CultureInfo.InvariantCulture),
                Class = (storageClass == null) ? evrivan_lib.StorageClass.STANDARD : FileInfoLabels.Lookup[storageClass.InnerText]
            });
        }
        foreach (XmlNode prefix in root.SelectNodes("s3:CommonPrefixes/s3:Prefix", names))
        {
            items.Add(new FileItem()
            {
                Name = prefix.InnerText,
                IsPlaceholder = true
            });
        }
        XmlNode isTruncated = root.SelectSingleNode("s3:IsTruncated", names);
        truncated = (isTruncated != null) && (isTruncated.InnerText == "true");
        XmlNode nextMarker = root.SelectSingleNode("s3:NextMarker", names);
        next = (nextMarker != null) ? nextMarker.InnerText : ((items.Count > 0) ? items[items.Count - 1].Name : null);
        XmlNode listedPrefix = root.SelectSingleNode("s3:Prefix", names);
        return new FolderListing()
        {
            Prefix = (listedPrefix != null) ? listedPrefix.InnerText : string.Empty,
            Items = items.ToArray()
        };
    }
}
