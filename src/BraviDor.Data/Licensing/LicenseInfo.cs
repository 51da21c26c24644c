/*
 * Holds whom a licence is issued to and when it expires.
 */
namespace BraviDor.Data.Licensing;

public class LicenseInfo
{
    public string LicensedTo { get; set; }

    public DateTime ExpirationDate { get; set; }
}
