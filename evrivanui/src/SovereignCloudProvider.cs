/*
 * Provides the EuropeanSovereignCloud account type. It keeps the account in the base class,
 * returns a StorageAccount built from it, and supplies a localized name and link text along with
 * its help targets.
 */
using System.Text;

public class SovereignCloudProvider : CloudProviderBase
{
    public override evrivan_lib.AccountType AccountType
    {
        get { return evrivan_lib.AccountType.EuropeanSovereignCloud; }
    }

    public override evrivan_lib.Account Account
    {
        get
        {
            // Each read builds a new StorageAccount that holds only the base account's access key,
            // secret key and SSL flag.
            return new StorageAccount()
            {
                AccessKey = base.Account.AccessKey,
                SecretKey = base.Account.SecretKey,
                EnableSSL = base.Account.EnableSSL,
            };
        }

        set
        {
            base.Account = value;
        }
    }

    public override string BottomLinkText
    {
        get
        {
            return LocalizedText.GetString(36575);
        }
    }

    public override string HelpLink
    {
        get
        {
            return HelpLinks.Pages.SovereignCloud.Url;
        }
    }

    public override void BottomLinkClick()
    {
        // Opens the local help file, not the page that HelpLink returns.
        System.Windows.Forms.Help.ShowHelp(this, HelpLinks.HelpFile.Path);
    }

    public SovereignCloudProvider()
    {
        Name = LocalizedText.GetString(36381);
    }
}
